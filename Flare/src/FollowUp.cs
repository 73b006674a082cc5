using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Flare {
sealed class MobileContactSnapshot {
    public string number;
    public bool pending;
}

/// <summary>
/// Keeps a late lookup from overwriting the receipt's mobile box. baseline is what the box was
/// filled with; touched is set by the form on the user's first edit.
/// </summary>
sealed class MobilePrefillGuard {
    internal string baseline;
    internal bool touched;
    internal MobilePrefillGuard(string baseline) { this.baseline = baseline == null ? "" : baseline.Trim(); }
    /// <summary>Accepts a valid number only while the user has not edited the box.</summary>
    internal bool Prefill(string number) {
        if (touched || string.IsNullOrWhiteSpace(number) || !RequesterStore.ValidMobile(number)) return false;
        baseline = number.Trim();
        return true;
    }
    internal bool Changed(string number) { return !string.Equals((number ?? "").Trim(), baseline, StringComparison.Ordinal); }
}

/// <summary>
/// Optional updates to a sent flare (impact and urgency, the requester's mobile) waiting for the
/// relay. One small file per flare under Program.Root\Outbox, never in the flare folder, because a
/// retry uploads every file in that folder.
/// </summary>
static class OptionalUpdateOutbox {
    public sealed class Update {
        public string id { get; set; }
        public string email { get; set; }
        public int impact { get; set; }
        public int urgency { get; set; }
        public string mobile { get; set; }
    }
    static readonly object gate = new object();
    static string Folder(string folder) { return folder ?? Path.Combine(Program.Root, "Outbox"); }
    static bool ValidId(string id) { return Regex.IsMatch(id ?? "", @"\A[a-f0-9]{32}\z"); }
    static Update Read(string file) {
        FileInfo info = new FileInfo(file);
        if (!info.Exists || info.Length > 4096 || (info.Attributes & FileAttributes.ReparsePoint) != 0) return null;
        Update value = new JavaScriptSerializer { MaxJsonLength = 4096 }.Deserialize<Update>(File.ReadAllText(file));
        // The file name and the id inside must agree, so a copied file cannot redirect an update.
        return value != null && ValidId(value.id) && Path.GetFileNameWithoutExtension(file) == value.id && RequesterStore.ValidEmail(value.email) ? value : null;
    }
    static void Write(string directory, Update value) {
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, value.id + ".json"), temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temp, new JavaScriptSerializer().Serialize(value), new UTF8Encoding(false));
        if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
    }

    /// <summary>The queued mobile for this flare when it was queued for the same email, else null.</summary>
    internal static string PendingMobile(SavedFlare flare, string email, string folder = null) {
        if (flare == null || !ValidId(flare.id)) return null;
        try {
            lock (gate) {
                Update value = Read(Path.Combine(Folder(folder), flare.id + ".json"));
                return value != null && !string.IsNullOrEmpty(value.mobile) && string.Equals(value.email, (email ?? "").Trim(), StringComparison.OrdinalIgnoreCase) ? value.mobile : null;
            }
        } catch { return null; }
    }

    /// <summary>
    /// Queues the latest values for the flare. Zero impact/urgency or an empty mobile leave what is
    /// already queued; a different email starts the record over, since updates belong to one person.
    /// </summary>
    internal static void QueueCurrent(SavedFlare flare, string email, int impact, int urgency, string mobile, string folder = null) {
        email = (email ?? "").Trim(); mobile = (mobile ?? "").Trim();
        if (flare == null || !ValidId(flare.id) || !RequesterStore.ValidEmail(email)) throw new InvalidDataException("Invalid follow-up.");
        if (mobile != "" && !RequesterStore.ValidMobile(mobile)) throw new InvalidDataException("Invalid mobile number.");
        if ((impact > 0) != (urgency > 0) || impact < 0 || urgency < 0) throw new InvalidDataException("Select both impact and urgency.");
        if (impact == 0 && mobile == "") return;
        lock (gate) {
            string directory = Folder(folder);
            Update value = null;
            try { value = Read(Path.Combine(directory, flare.id + ".json")); } catch { }
            if (value == null || !string.Equals(value.email, email, StringComparison.OrdinalIgnoreCase)) value = new Update { id = flare.id };
            value.email = email;
            if (impact > 0) { value.impact = impact; value.urgency = urgency; }
            if (mobile != "") value.mobile = mobile;
            Write(directory, value);
        }
    }

    /// <summary>
    /// Sends everything queued. A part leaves the outbox once the relay confirms it or refuses it
    /// for good; offline, broker and server failures keep it for the next drain.
    /// </summary>
    internal static void DrainCurrent(string folder = null) {
        lock (gate) {
            string directory = Folder(folder);
            if (!Directory.Exists(directory)) return;
            foreach (string file in Directory.GetFiles(directory, "*.json")) {
                try {
                    Update value = Read(file);
                    if (value == null) continue;
                    if (value.impact > 0 && value.urgency > 0 && Settled(delegate { TicketContextClient.Update(value.id, value.email, value.impact, value.urgency); })) value.impact = value.urgency = 0;
                    if (!string.IsNullOrEmpty(value.mobile) && Settled(delegate { RegistrationClient.SaveMobile(value.email, value.mobile, value.id); })) value.mobile = null;
                    if (value.impact == 0 && string.IsNullOrEmpty(value.mobile)) File.Delete(file); else Write(directory, value);
                } catch { }
            }
        }
    }
    static bool Settled(Action send) {
        try { send(); return true; }
        catch (RelayUserError) { return true; }
        // The relay's own refusal will not change on a retry; a timeout or a busy relay may.
        catch (Credentials.BrokerHttpError error) { return error.status >= 400 && error.status < 500 && error.status != 408 && error.status != 429; }
        catch { return false; }
    }
}

static class QuietFollowUp {
    /// <summary>
    /// Runs work after a window closes without keeping the user waiting. The thread is a foreground
    /// thread so a closing process still finishes the save; errors are swallowed.
    /// </summary>
    internal static void Run(Action work) {
        new Thread(delegate() { try { work(); } catch { } }) { IsBackground = false, Name = "Flare follow-up" }.Start();
    }
}

/// <summary>
/// Optional impact and urgency on the receipt of a sent flare. The choices come from the relay;
/// the selection is queued and sent quietly when the receipt closes.
/// </summary>
class TicketContextPanel : Panel {
    readonly SavedFlare flare;
    readonly ComboBox impact = new ComboBox(), urgency = new ComboBox();
    readonly Label note = new Label();
    internal TicketContextPanel(SavedFlare flare) {
        this.flare = flare;
        BackColor = Color.White; AccessibleName = "Ticket details (optional)";
        Label heading = new Label { Text = "How much is this affecting you? (optional)", Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), ForeColor = RequestStyle.Ink };
        heading.SetBounds(0, 0, 456, 26); Controls.Add(heading);
        Choice("Impact", impact, 0); Choice("Urgency", urgency, 236);
        note.SetBounds(0, 98, 456, 22); note.Font = new Font("Segoe UI", 8.5f); note.ForeColor = RequestStyle.Muted; note.Text = "Loading choices…";
        Controls.Add(note);
    }
    void Choice(string name, ComboBox box, int x) {
        Label label = new Label { Text = name, ForeColor = RequestStyle.Muted }; label.SetBounds(x, 30, 220, 22); Controls.Add(label);
        box.SetBounds(x, 56, 220, 30); box.DropDownStyle = ComboBoxStyle.DropDownList; box.FlatStyle = FlatStyle.Flat; box.Enabled = false; box.AccessibleName = name;
        Controls.Add(box);
    }
    internal virtual void LoadOptions() {
        string id = flare.id;
        ThreadPool.QueueUserWorkItem(delegate {
            TicketContextOptions options = null;
            try { options = TicketContextClient.Options(id); } catch { }
            if (IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke(new MethodInvoker(delegate { ShowOptions(options); })); } catch (InvalidOperationException) { }
        });
    }
    internal void ShowOptions(TicketContextOptions options) {
        if (IsDisposed) return;
        if (options == null) { note.Text = "These choices aren’t available right now."; return; }
        impact.Items.AddRange(options.impact); urgency.Items.AddRange(options.urgency);
        impact.Enabled = urgency.Enabled = true;
        note.Text = "Choose both; they are sent when you close this window.";
    }
    /// <summary>Queues the choice only when both are made; nothing is reported back.</summary>
    internal virtual void SaveQuietly() {
        ContextOption chosenImpact = impact.SelectedItem as ContextOption, chosenUrgency = urgency.SelectedItem as ContextOption;
        if (chosenImpact == null || chosenUrgency == null) return;
        try { OptionalUpdateOutbox.QueueCurrent(flare, flare.requesterEmail, chosenImpact.id, chosenUrgency.id, ""); } catch { return; }
        QuietFollowUp.Run(delegate { OptionalUpdateOutbox.DrainCurrent(); });
    }
}
}
