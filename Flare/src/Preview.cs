using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Flare {
/// <summary>
/// One thing the user did before asking for help: the window that came to the front ("focus") or
/// a click in it ("click"). time is UTC in round-trip format; app is the process name.
/// </summary>
sealed class Activity {
    public string time;
    public string kind;
    public string app;
    public string title;
}

/// <summary>
/// A screen picture taken at a click before the request, so support can replay what happened.
/// image is JPEG bytes; time is UTC in round-trip format.
/// </summary>
sealed class ReplayFrame {
    public string time;
    public byte[] image;
}

/// <summary>
/// Shows the screenshot and the replay frames before sending. Removing a frame takes it out of the
/// live list the request form sends; removing the screenshot hands null back to the caller.
/// </summary>
sealed class PreviewForm : Form {
    readonly List<ReplayFrame> frames;
    readonly Action<byte[]> setScreenshot;
    readonly ListBox pictures = new ListBox();
    readonly PictureBox view = new PictureBox();
    readonly SoftButton remove = new SoftButton(false);
    // Each entry is the screenshot (frame null) or one replay frame.
    readonly List<KeyValuePair<string, ReplayFrame>> entries = new List<KeyValuePair<string, ReplayFrame>>();
    byte[] screenshot;

    internal PreviewForm(List<ReplayFrame> frames, byte[] screenshot, Action<byte[]> setScreenshot) {
        this.frames = frames; this.screenshot = screenshot; this.setScreenshot = setScreenshot;
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "Review screenshots"; ClientSize = new Size(860, 540); StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
        BackColor = Color.White; ForeColor = RequestStyle.Ink; Font = new Font("Segoe UI", 10f);
        pictures.SetBounds(16, 16, 200, 446); pictures.IntegralHeight = false; pictures.AccessibleName = "Captured screenshots";
        pictures.SelectedIndexChanged += delegate { ShowSelected(); };
        Controls.Add(pictures);
        view.SetBounds(232, 16, 612, 446); view.SizeMode = PictureBoxSizeMode.Zoom; view.BackColor = Color.FromArgb(246, 247, 249); view.AccessibleName = "Selected screenshot";
        Controls.Add(view);
        remove.Text = "Remove"; remove.SetBounds(16, 478, 200, 44); remove.AccessibleName = "Remove the selected screenshot";
        remove.Click += delegate { RemoveSelected(); };
        Controls.Add(remove);
        SoftButton done = new SoftButton(true) { Text = "Done", DialogResult = DialogResult.OK, AccessibleName = "Close the review" };
        done.SetBounds(644, 478, 200, 44); Controls.Add(done); AcceptButton = done; CancelButton = done;
        Fill();
    }

    void Fill() {
        entries.Clear(); pictures.Items.Clear();
        if (screenshot != null) entries.Add(new KeyValuePair<string, ReplayFrame>("Screenshot", null));
        if (frames != null) foreach (ReplayFrame frame in frames) entries.Add(new KeyValuePair<string, ReplayFrame>("Replay · " + Local(frame.time), frame));
        foreach (KeyValuePair<string, ReplayFrame> entry in entries) pictures.Items.Add(entry.Key);
        if (entries.Count == 0) pictures.Items.Add("Nothing captured");
        pictures.Enabled = remove.Enabled = entries.Count > 0;
        if (entries.Count > 0) pictures.SelectedIndex = 0; else ShowSelected();
    }

    static string Local(string time) { DateTime value; return DateTime.TryParse(time, null, System.Globalization.DateTimeStyles.RoundtripKind, out value) ? value.ToLocalTime().ToString("T") : ""; }

    void ShowSelected() {
        if (view.Image != null) { view.Image.Dispose(); view.Image = null; }
        int index = pictures.SelectedIndex;
        if (index < 0 || index >= entries.Count) return;
        byte[] bytes = entries[index].Value == null ? screenshot : entries[index].Value.image;
        // A picture that does not decode is shown as empty rather than failing the review.
        try { using (MemoryStream stream = new MemoryStream(bytes)) using (Image image = Image.FromStream(stream)) view.Image = new Bitmap(image); } catch { }
    }

    void RemoveSelected() {
        int index = pictures.SelectedIndex;
        if (index < 0 || index >= entries.Count) return;
        if (entries[index].Value == null) { screenshot = null; setScreenshot(null); }
        else frames.Remove(entries[index].Value);
        Fill();
    }

    protected override void Dispose(bool disposing) {
        if (disposing && view.Image != null) { view.Image.Dispose(); view.Image = null; }
        base.Dispose(disposing);
    }
}

/// <summary>
/// The branding's windowsLaunchKey names the keyboard shortcut that opens Flare: "" keeps the
/// default Ctrl + Alt + F1, "none" turns keyboard launch off, and "F1" to "F12" pick the function
/// key used with Ctrl + Alt. The number is the function key's number, 0 when off.
/// </summary>
static class LaunchKeys {
    internal const int Default = 1;
    internal static bool Valid(string key) { return Number(key) >= 0; }
    /// <summary>-1 for a value that names no shortcut.</summary>
    internal static int Number(string key) {
        string value = (key ?? "").Trim().ToUpperInvariant();
        if (value == "") return Default;
        if (value == "NONE") return 0;
        int number;
        return value.Length >= 2 && value.Length <= 3 && value[0] == 'F' && char.IsDigit(value[1]) && value[1] != '0' && int.TryParse(value.Substring(1), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out number) && number <= 12 ? number : -1;
    }
    internal static string Name(int number) { return number <= 0 ? "" : "Ctrl + Alt + F" + number; }
}
}
