/*
 * Loads a company branding profile, checks it, and applies it: the name comes from an assigned
 * value, an override or a machine-wide file, a per-connection cache is used first, and a broker
 * call then refreshes it in the background. The active profile lives in the static
 * AppBranding.Current, which is replaced as a whole, and every change goes through Notify, which
 * rewrites the launcher icon and runs Changed listeners. From that profile the code builds
 * multi-size icon files, the window icon, a scaled logo control and an HTML report footer.
 * MachineLifecycle fetches the installation state for this machine and records the assigned brand
 * through AppBranding.Assign, so a brand assigned that way takes priority in SelectedName. It also
 * decides whether a launch should stop and starts the maintenance task when a newer release is
 * offered. Maintain, running as SYSTEM, removes or updates the install.
 */
namespace Flare {
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Net;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Security.Principal;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Web.Script.Serialization;
    using System.Windows.Forms;
    using Flare.Credentials;

    internal static class AppBranding {
        internal const int LogoWidth = 456, LogoHeight = 64;
        /// <summary>
        /// One size cap, in characters, shared by the branding cache file length, the serializer's
        /// JSON length and the logo data URL length.
        /// </summary>
        const int Limit = 2100000;
        /// <summary>
        /// Set by Configure. Start uses connectionOverride when no path is passed, and SelectedName
        /// checks brandOverride after assignedName.
        /// </summary>
        static string connectionOverride, brandOverride;
        static string assignedName;
        /// <summary>
        /// started makes Start run at most once, and testMode turns off Start, Refresh and
        /// SaveLauncherIcon.
        /// </summary>
        static bool started, testMode;
        /// <summary>
        /// 0 or 1, switched with Interlocked so that only one broker fetch is running at a time.
        /// </summary>
        static int refreshing;
        /// <summary>
        /// The connection path saved by Start. While it is null, Refresh does nothing.
        /// </summary>
        static string refreshPath;
        /// <summary>
        /// Always replaced with a whole new instance and never changed field by field, so readers
        /// should copy it into a local once (as HtmlFooter does) to get a consistent set of fields.
        /// </summary>
        internal static CompanyBranding Current = new CompanyBranding();
        internal static void ConfigureLogo(PictureBox picture) {
            picture.SizeMode = PictureBoxSizeMode.Zoom;
            picture.Size = new Size(LogoWidth, LogoHeight);
            picture.TabStop = false;
        }
        /// <summary>
        /// Raised by Notify. This can happen on a thread pool thread during a background fetch, so
        /// handlers that touch controls need to marshal to the UI thread.
        /// </summary>
        internal static event Action Changed;
        internal static string SupportLabel { get { return string.IsNullOrWhiteSpace(Current.supportLabel) ? "support" : Current.supportLabel.Trim(); } }
        /// <summary>
        /// For example, companyName "X" with no label gives "X support", and a blank companyName
        /// gives "your support". companyName is not trimmed.
        /// </summary>
        internal static string SupportTeam { get { return string.IsNullOrWhiteSpace(Current.companyName) ? "your " + SupportLabel : Current.companyName + " " + SupportLabel; } }
        internal static void Configure(string connection, string brand) { connectionOverride = connection; brandOverride = brand; }
        /// <summary>
        /// Checks the profile before installing it. After this call no broker fetch or icon file
        /// write happens.
        /// </summary>
        internal static void SetForTests(CompanyBranding brand) { testMode = true; Current = Validate(brand); }
        internal static void Assign(string name) { assignedName = name; }
        /// <summary>
        /// Every argument is first scanned for a case-insensitive "/brand=" prefix, so that form
        /// wins wherever it appears. Only after that is an exact "--brand" looked up, taking the
        /// argument after it. For example, {"--brand","x"} gives "x", while a trailing "--brand"
        /// with nothing after it gives null.
        /// </summary>
        internal static string Argument(string[] args) {
            foreach (string arg in args)
                if (arg.StartsWith("/brand=", StringComparison.OrdinalIgnoreCase)) return arg.Substring(7);
            int index = Array.IndexOf(args, "--brand");
            return index < 0 || index + 1 >= args.Length ? null : args[index + 1];
        }
        /// <summary>
        /// Priority is assignedName, then brandOverride, then the brand.txt file in common
        /// application data. The result is "" for the default profile, "none" for an invalid name,
        /// or the normalized name.
        /// </summary>
        internal static string SelectedName() {
            string name = assignedName ?? brandOverride;
            if (name == null) {
                // A missing or unreadable file is ignored and leaves name null, which ends up as
                // "".
                try { name = File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Flare", "brand.txt")).Trim(); } catch {}
            }
            // For example, " Alpha " becomes "alpha", and an explicit "default" is turned into ""
            // below.
            name = (name ?? "").Trim().ToLowerInvariant();
            if (name == "default") return "";
            // A name longer than 64 characters, or one with characters outside the pattern (such
            // as "my brand" with its space), becomes "none". A literal "none" also passes the
            // pattern and comes back as "none".
            return name.Length <= 64 && (name.Length == 0 || Regex.IsMatch(name, "^[a-z0-9][a-z0-9._-]*$")) ? name : "none";
        }
        /// <summary>
        /// The path comes from the argument, then the Configure override, then connection.json
        /// under common application data, and it is saved for Refresh. With "none" no broker is
        /// contacted, and only the launcher icon is written from the current profile.
        /// </summary>
        internal static void Start(string connectionPath = null) {
            if (started || testMode) return;
            started = true;
            string path = connectionPath ?? connectionOverride;
            if (string.IsNullOrWhiteSpace(path)) {
                path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Flare", "connection.json");
            }
            refreshPath = path;
            string name = SelectedName();
            if (name == "none") {
                SaveLauncherIcon();
                return;
            }
            StartWithBroker(path, name);
        }
        /// <summary>
        /// Runs the fetch again with the saved path and the current name. It does nothing in test
        /// mode or before Start has run.
        /// </summary>
        internal static void Refresh() {
            if (!testMode && refreshPath != null && SelectedName() != "none") StartWithBroker(refreshPath, SelectedName());
        }
        /// <summary>
        /// Works in two phases. On the calling thread it opens the client, loads any cached profile
        /// for this connection and name, and notifies. A pool thread then asks the broker and
        /// replaces, caches or clears the profile.
        /// </summary>
        static void StartWithBroker(string path, string name) {
            // Sets the flag only if it was 0. An overlapping call returns at once without
            // fetching. The flag is cleared when opening fails or in the finally of the background
            // work.
            if (Interlocked.CompareExchange(ref refreshing, 1, 0) != 0) return;
            ClientAdapter client;
            string cache;
            try {
                client = ClientAdapter.Open(path);
                // The hash of the stable id plus the name gives each connection/name pair its own
                // cache file. The newline keeps the two parts from running together.
                string key = Wire.Hash(Encoding.UTF8.GetBytes(client.connection.StableId + "\n" + name));
                cache = Path.Combine(Program.Root, "Branding", key + ".json");
                try {
                    // A missing, oversized, unreadable or invalid cache is silently skipped, and
                    // Current stays as it was.
                    if (File.Exists(cache) && new FileInfo(cache).Length < Limit)
                        Current = Validate(new JavaScriptSerializer { MaxJsonLength = Limit }.Deserialize<CompanyBranding>(File.ReadAllText(cache)));
                } catch {}
            } catch { Interlocked.Exchange(ref refreshing, 0); return; }
            // Publishes the cached profile, or the unchanged one, before the broker answers.
            Notify();
            ThreadPool.QueueUserWorkItem(_ => {
                try {
                    Dictionary<string, object> response = client.Call("branding", new Dictionary<string, object> { { "brand", name } });
                    string value = response.ContainsKey("brand") ? Convert.ToString(response["brand"]) : null;
                    // The returned brand must be present and be "", "none" or a lowercase name of
                    // at most 64 characters.
                    if (value == null || value != "" && value != "none" && !Regex.IsMatch(value, "^[a-z0-9][a-z0-9._-]{0,63}$"))
                        throw new InvalidDataException("Invalid branding profile.");
                    // A profile that differs from the one requested is accepted only when
                    // "assigned" is the boolean true. Assign then makes it the name that
                    // SelectedName returns from now on.
                    if (!string.Equals(value, name, StringComparison.OrdinalIgnoreCase)) {
                        if (!response.ContainsKey("assigned") || !Equals(response["assigned"], true))
                            throw new InvalidDataException("Branding profile mismatch.");
                        Assign(value);
                    }
                    // A missing "branding" key throws, and the general catch below keeps the
                    // current profile.
                    Dictionary<string, object> data = response["branding"] as Dictionary<string, object>;
                    if (data == null) throw new InvalidDataException("Invalid branding.");
                    // Missing fields become "" through Text. If Validate throws, the exception is
                    // caught below and Current is not replaced.
                    Current = Validate(new CompanyBranding {
                        companyName = Text(data, "companyName"),
                        supportLabel = Text(data, "supportLabel"),
                        windowsLaunchKey = Text(data, "windowsLaunchKey"),
                        supportPhone = Text(data, "supportPhone"),
                        supportEmail = Text(data, "supportEmail"),
                        logoDataUrl = Text(data, "logoDataUrl"),
                        appIconDataUrl = Text(data, "appIconDataUrl"),
                    });
                    // Failing to write the cache is ignored, because the new profile is already
                    // active.
                    try {
                        Directory.CreateDirectory(Path.GetDirectoryName(cache));
                        File.WriteAllText(cache, new JavaScriptSerializer { MaxJsonLength = Limit }.Serialize(Current), Encoding.UTF8);
                    } catch {}
                    Notify();
                } catch (BrokerHttpError error) {
                    // 404, 401 and 403 are treated as "no branding": the default profile is
                    // restored, the cache is deleted and listeners are told. Other statuses and
                    // other errors leave Current as it is.
                    if (error.status == 404 || error.status == 401 || error.status == 403) {
                        Current = new CompanyBranding();
                        try { File.Delete(cache); } catch {}
                        Notify();
                    }
                } catch {}
                finally { Interlocked.Exchange(ref refreshing, 0); }
            });
        }
        /// <summary>
        /// Rewrites the launcher icon first, then calls each listener on its own, so that one
        /// listener throwing does not stop the others.
        /// </summary>
        static void Notify() {
            SaveLauncherIcon();
            Action changed = Changed;
            if (changed != null) foreach (Delegate listener in changed.GetInvocationList()) try { ((Action)listener)(); } catch {}
        }
        /// <summary>
        /// A missing key gives "", and Convert.ToString also turns a null value into "".
        /// </summary>
        static string Text(Dictionary<string, object> data, string key) { object value; return data.TryGetValue(key, out value) ? Convert.ToString(value) : ""; }
        /// <summary>
        /// Returns the same instance or throws InvalidDataException. Text fields may be null. The
        /// label is limited to 40 characters, the other text fields to 254, and none may contain
        /// control characters.
        /// </summary>
        internal static CompanyBranding Validate(CompanyBranding value) {
            if (value == null) throw new InvalidDataException("Missing branding");
            if (!LaunchKeys.Valid(value.windowsLaunchKey)) throw new InvalidDataException("Invalid Windows launch key");
            if (value.supportLabel != null && value.supportLabel.Length > 40) throw new InvalidDataException("Support label too long");
            foreach (string text in new[] { value.companyName, value.supportLabel, value.supportPhone, value.supportEmail })
                if (text != null) {
                    if (text.Length > 254) throw new InvalidDataException("Brand field too long");
                    foreach (char character in text)
                        if (char.IsControl(character)) throw new InvalidDataException("Invalid brand text");
                }
            if (!string.IsNullOrWhiteSpace(value.supportEmail) && !RequesterStore.ValidEmail(value.supportEmail))
                throw new InvalidDataException("Invalid support email");
            // 3 to 60 characters made of digits, spaces and + ( ) . x X # -. For example "+1 (555)
            // 010-0100 x12" passes, while any other letter fails.
            if (!string.IsNullOrWhiteSpace(value.supportPhone) && !Regex.IsMatch(value.supportPhone, @"^[+0-9 ().xX#-]{3,60}$"))
                throw new InvalidDataException("Invalid support phone");
            if (!string.IsNullOrEmpty(value.logoDataUrl)) {
                // The logo must be a PNG data URL no longer than Limit, decoding to at most 1024
                // pixels on each side. Bad base64 or bad image data makes Logo throw, and that
                // exception propagates.
                if (value.logoDataUrl.Length > Limit || !value.logoDataUrl.StartsWith("data:image/png;base64,")) throw new InvalidDataException("Invalid logo");
                using (Image image = Logo(value)) if (image == null || image.Width > 1024 || image.Height > 1024) throw new InvalidDataException("Invalid logo size");
            }
            if (!string.IsNullOrEmpty(value.appIconDataUrl)) {
                // The app icon must be a PNG data URL of at most 400000 characters that decodes to
                // exactly 256 by 256 pixels.
                if (value.appIconDataUrl.Length > 400000 || !value.appIconDataUrl.StartsWith("data:image/png;base64,")) throw new InvalidDataException("Invalid app icon");
                using (Image icon = IconImage(value)) if (icon == null || icon.Width != 256 || icon.Height != 256) throw new InvalidDataException("Invalid app icon size");
            }
            return value;
        }
        /// <summary>
        /// Removes the data URL prefix, decodes the rest and copies it into a new Bitmap, so the
        /// result no longer depends on the disposed stream. The caller owns and disposes it.
        /// Returns null when there is no logo.
        /// </summary>
        internal static Image Logo(CompanyBranding value) {
            if (string.IsNullOrEmpty(value.logoDataUrl)) return null;
            using (MemoryStream stream = new MemoryStream(Convert.FromBase64String(value.logoDataUrl.Substring("data:image/png;base64,".Length))))
            using (Image image = Image.FromStream(stream)) return new Bitmap(image);
        }
        /// <summary>
        /// Same decoding as Logo, but for the app icon. IconBytes and Validate depend on it.
        /// </summary>
        static Image IconImage(CompanyBranding value) {
            if (string.IsNullOrEmpty(value.appIconDataUrl)) return null;
            using (MemoryStream stream = new MemoryStream(Convert.FromBase64String(value.appIconDataUrl.Substring("data:image/png;base64,".Length))))
            using (Image image = Image.FromStream(stream)) return new Bitmap(image);
        }
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool DestroyIcon(IntPtr icon);
        /// <summary>
        /// Builds the icon file from Current and picks its 48 by 48 frame. The clone survives after
        /// the stream and the source icon are disposed, and the caller disposes it.
        /// </summary>
        internal static Icon WindowIcon() {
            using (MemoryStream stream = new MemoryStream(IconBytes(Current))) using (Icon icon = new Icon(stream, 48, 48)) return (Icon)icon.Clone();
        }
        /// <summary>
        /// When there is no app icon, returns the bytes of assets/flare.ico under the base
        /// directory if that file exists, and otherwise the icon associated with the executing
        /// assembly. When there is one, returns a PNG-framed ICO built from it.
        /// </summary>
        internal static byte[] IconBytes(CompanyBranding brand) {
            using (Image source = IconImage(brand)) {
                if (source == null) {
                    string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "flare.ico");
                    if (File.Exists(path)) return File.ReadAllBytes(path);
                    using (Icon icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location)) using (MemoryStream output = new MemoryStream()) { icon.Save(output); return output.ToArray(); }
                }
                // Seven square frames from 16 to 256 pixels. LogoHeight supplies the 64 pixel
                // frame.
                List<byte[]> frames = new List<byte[]>(); int[] sizes = { 16, 24, 32, 48, LogoHeight, 128, 256 };
                foreach (int size in sizes) {
                    using (Bitmap bitmap = new Bitmap(size, size, PixelFormat.Format32bppArgb)) using (Graphics graphics = Graphics.FromImage(bitmap)) {
                        // SourceCopy writes transparent pixels as they are instead of blending
                        // them, and TileFlipXY keeps edge pixels from fading when the image is
                        // scaled.
                        graphics.CompositingMode = CompositingMode.SourceCopy; graphics.InterpolationMode = InterpolationMode.HighQualityBicubic; graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        using (ImageAttributes attributes = new ImageAttributes()) { attributes.SetWrapMode(WrapMode.TileFlipXY); graphics.DrawImage(source, new Rectangle(0, 0, size, size), 0, 0, source.Width, source.Height, GraphicsUnit.Pixel, attributes); }
                        using (MemoryStream frame = new MemoryStream()) { bitmap.Save(frame, ImageFormat.Png); frames.Add(frame.ToArray()); }
                    }
                }
                using (MemoryStream output = new MemoryStream()) using (BinaryWriter writer = new BinaryWriter(output)) {
                    // ICO header: reserved 0, type 1 (icon), then the frame count, here 7.
                    writer.Write((ushort)0); writer.Write((ushort)1); writer.Write((ushort)sizes.Length);
                    // The first frame begins after the 6-byte header and one 16-byte entry per
                    // frame: 6 + 16 × 7 = 118.
                    int offset = 6 + 16 * sizes.Length;
                    // A width or height of 256 cannot fit in a byte and is written as 0. Each
                    // entry then gives 0 colors, a reserved 0, 1 plane, 32 bits per pixel, the PNG
                    // length and the offset. The offset grows by each frame's length, so entry i
                    // points just past frames 0 to i-1.
                    for (int i = 0; i < sizes.Length; i++) { writer.Write((byte)(sizes[i] == 256 ? 0 : sizes[i])); writer.Write((byte)(sizes[i] == 256 ? 0 : sizes[i])); writer.Write((byte)0); writer.Write((byte)0); writer.Write((ushort)1); writer.Write((ushort)32); writer.Write(frames[i].Length); writer.Write(offset); offset += frames[i].Length; }
                    // The frames are written in the same order as their entries, which is what
                    // makes those offsets correct.
                    foreach (byte[] frame in frames) writer.Write(frame);
                    return output.ToArray();
                }
            }
        }
        /// <summary>
        /// Writes launcher.ico under Program.Root/Branding from Current and skips the write when
        /// the bytes are unchanged. It writes a uniquely named temp file and then swaps it in, so
        /// the icon is never seen half-written. All errors are ignored.
        /// </summary>
        internal static void SaveLauncherIcon() {
            if (testMode) return;
            try {
                string directory = Path.Combine(Program.Root, "Branding");
                Directory.CreateDirectory(directory);
                string path = Path.Combine(directory, "launcher.ico");
                byte[] bytes = IconBytes(Current);
                // Two base64 strings are equal exactly when the byte arrays are, so an unchanged
                // icon is not rewritten.
                if (File.Exists(path) && Convert.ToBase64String(File.ReadAllBytes(path)) == Convert.ToBase64String(bytes)) return;
                string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllBytes(temp, bytes);
                // File.Replace needs an existing target, so the first write moves the temp file
                // into place instead.
                if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
                // Reached only after the icon file has actually been replaced or created.
                SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
            } catch {}
        }
        [DllImport("shell32.dll")] static extern void SHChangeNotify(uint eventId, uint flags, IntPtr item1, IntPtr item2);
        /// <summary>
        /// Returns "" when HasBranding is false. Every value goes through HtmlEncode, which also
        /// encodes quote characters, so the single-quoted attributes stay closed.
        /// </summary>
        internal static string HtmlFooter() {
            CompanyBranding brand = Current;
            if (!brand.HasBranding) return "";
            Func<string, string> encode = text => WebUtility.HtmlEncode(text ?? "");
            StringBuilder output = new StringBuilder("<footer class=report-footer>");
            if (!string.IsNullOrEmpty(brand.logoDataUrl)) output.Append("<img class=support-logo alt='" + encode(brand.companyName) + "' src='" + encode(brand.logoDataUrl) + "'>");
            if (!string.IsNullOrWhiteSpace(brand.companyName)) output.Append("<div><strong>" + encode(brand.companyName) + "</strong></div>");
            if (!string.IsNullOrWhiteSpace(brand.supportEmail) || !string.IsNullOrWhiteSpace(brand.supportPhone)) {
                output.Append("<div class=support-contacts>");
                if (!string.IsNullOrWhiteSpace(brand.supportEmail)) output.Append("<a href='mailto:" + encode(brand.supportEmail) + "'>" + encode(brand.supportEmail) + "</a>");
                // Spaces are removed only from the link target: "+1 555 0100" becomes
                // "tel:+15550100", while the visible text stays as entered.
                if (!string.IsNullOrWhiteSpace(brand.supportPhone)) output.Append("<a href='tel:" + encode(brand.supportPhone.Replace(" ", "")) + "'>" + encode(brand.supportPhone) + "</a>");
                output.Append("</div>");
            }
            return output.Append("</footer>").ToString();
        }
    }

    /// <summary>
    /// Scales the image to fit the client area without changing its aspect ratio and centers it.
    /// For example, a 912 by 64 image in a 456 by 64 box gives ratios 0.5 and 1. The smaller one,
    /// 0.5, is used, giving 456 by 32 drawn at y 16.
    /// </summary>
    internal sealed class CompanyLogoBox : PictureBox {
        protected override void OnPaint(PaintEventArgs e) {
            // Draws nothing when there is no image, which also avoids dividing by the image size
            // below.
            if (Image == null) return;
            double ratio = Math.Min((double)ClientSize.Width / Image.Width, (double)ClientSize.Height / Image.Height);
            float width = (float)(Image.Width * ratio), height = (float)(Image.Height * ratio);
            // Save and Restore keep the quality settings from leaking into the rest of the paint
            // pass.
            GraphicsState state = e.Graphics.Save();
            try {
                e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                e.Graphics.CompositingQuality = CompositingQuality.HighQuality;
                using (ImageAttributes attributes = new ImageAttributes()) {
                    attributes.SetWrapMode(WrapMode.TileFlipXY);
                    e.Graphics.DrawImage(Image, new Rectangle((int)Math.Round((ClientSize.Width - width) / 2), (int)Math.Round((ClientSize.Height - height) / 2), (int)Math.Round(width), (int)Math.Round(height)), 0, 0, Image.Width, Image.Height, GraphicsUnit.Pixel, attributes);
                }
            } finally {
                e.Graphics.Restore(state);
            }
        }
    }
    /// <summary>
    /// As returned by Fetch: both ids are 32 lowercase hex characters, enabled and uninstall are
    /// never both true, brand is "", "none" or a lowercase name, and release may be null.
    /// </summary>
    internal sealed class InstallationState { internal string id, installationId, brand; internal Dictionary<string, object> release; internal bool enabled, uninstall; }
    internal static class MachineLifecycle {
        internal const string TaskName = "FlareMaintenance";
        internal static string AppVersion { get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); } }
        /// <summary>
        /// Returns false when there is no credential-transition.json beside the connection file.
        /// When one exists, the result is true unless the file is small, passes ValidatePath, has
        /// exactly the two keys authProtocol 2 and phase "repair", and the running executable and
        /// the broker both match the repair values in InstallerTransaction.
        /// </summary>
        internal static bool CutoverBlocked(string connectionPath = null) {
            string transition = Path.Combine(Path.GetDirectoryName(ConnectionPath(connectionPath)), "credential-transition.json");
            if (!File.Exists(transition)) return false;
            // A failed path check or a file over 4096 bytes blocks the cutover.
            try { StateSecurity.ValidatePath(Path.GetDirectoryName(transition), transition); if (new FileInfo(transition).Length > 4096) return true; } catch { return true; }
            Dictionary<string, object> state;
            try {
                state = new JavaScriptSerializer { MaxJsonLength = 4096 }.Deserialize<Dictionary<string, object>>(File.ReadAllText(transition));
                string directory = Path.GetDirectoryName(transition);
                // When Count is 2 but the keys are different, the indexer throws and the catch
                // falls through to true.
                if (state != null && state.Count == 2 && Equals(state["authProtocol"], 2) && Equals(state["phase"], "repair")
                    && Path.GetFullPath(Assembly.GetExecutingAssembly().Location) == InstallerTransaction.RepairClient
                    && BrokerLocator.Read(directory) == InstallerTransaction.RepairBroker) return false;
            } catch {}
            return true;
        }
        /// <summary>
        /// Reads the connection file, then gets the state. Running as SYSTEM, it posts the machine
        /// name, app version and selected brand to /v1/installation. Otherwise it asks the client
        /// for "status". The reply is checked, and its ids must match any ids stored in the
        /// connection file.
        /// </summary>
        internal static InstallationState Fetch(string path) {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            Dictionary<string, object> connection = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
            Dictionary<string, object> data;
            if (WindowsIdentity.GetCurrent().IsSystem) {
                byte[] bytes = CredentialMaintenance.Request("POST", "/v1/installation", Encoding.UTF8.GetBytes(serializer.Serialize(new {
                    machineName = Environment.MachineName, appVersion = AppVersion, brand = AppBranding.SelectedName()
                })), 8192);
                data = serializer.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(bytes));
            } else data = ClientAdapter.Open(path).Call("status", new Dictionary<string, object>());
            // A missing id or installationId key throws here, and callers treat that as failure.
            string id = Convert.ToString(data["id"]), installationId = Convert.ToString(data["installationId"]);
            if (!Regex.IsMatch(id, "^[a-f0-9]{32}$") || !Regex.IsMatch(installationId, "^[a-f0-9]{32}$") || !(data["enabled"] is bool) || !(data["uninstall"] is bool))
                throw new InvalidDataException("Invalid installation identity");
            if (connection.ContainsKey("id") && Convert.ToString(connection["id"]) != id) throw new InvalidDataException("Account mismatch");
            if (connection.ContainsKey("installationId") && Convert.ToString(connection["installationId"]) != installationId)
                throw new InvalidDataException("Installation mismatch");
            bool enabled = (bool)data["enabled"], uninstall = (bool)data["uninstall"];
            // Asking to be uninstalled and enabled at the same time is rejected instead of picking
            // one.
            if (uninstall && enabled) throw new InvalidDataException("Conflicting installation state");
            string brand = data.ContainsKey("brand") ? Convert.ToString(data["brand"]) : "";
            if (brand != "" && brand != "none" && !Regex.IsMatch(brand, "^[a-z0-9][a-z0-9._-]{0,63}$")) throw new InvalidDataException("Invalid assigned brand");
            return new InstallationState { id = id, installationId = installationId, enabled = enabled, uninstall = uninstall, brand = brand,
                release = data.ContainsKey("release") ? data["release"] as Dictionary<string, object> : null };
        }
        static string ConnectionPath(string path) {
            return string.IsNullOrWhiteSpace(path)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Flare", "connection.json")
                : path;
        }
        /// <summary>
        /// Returns true when the app should not go on running, because it is uninstalling or
        /// disabled, and false otherwise, including on any error. The cached brand is applied first
        /// so that branding works offline, and the live state then overrides it and is cached.
        /// </summary>
        internal static bool CheckLaunch(string path) {
            string cache = null;
            try {
                path = ConnectionPath(path);
                cache = Path.Combine(Program.Root, "Deployment", ClientAdapter.Open(path).connection.StableId + ".txt");
                // A cached value outside the allowed brand forms is ignored instead of assigned.
                if (File.Exists(cache)) { string cached = File.ReadAllText(cache); if (cached == "" || cached == "none" || Regex.IsMatch(cached, "^[a-z0-9][a-z0-9._-]{0,63}$")) AppBranding.Assign(cached); }
                InstallationState state = Fetch(path);
                if (state.uninstall) { RunMaintenance(); return true; }
                if (!state.enabled) return true;
                AppBranding.Assign(state.brand);
                // Written as UTF-8 without a byte order mark, and any failure is ignored.
                try { Directory.CreateDirectory(Path.GetDirectoryName(cache)); File.WriteAllText(cache, state.brand, new UTF8Encoding(false)); } catch {}
                // Only starts the maintenance task, without waiting for it, and the launch still
                // goes ahead.
                if (NewerRelease(state.release)) RunMaintenance();
            } catch {}
            return false;
        }
        /// <summary>
        /// Runs the scheduled task through schtasks.exe from the system folder by full path, with
        /// no window. It does not wait, and a failure to start is ignored.
        /// </summary>
        static void RunMaintenance() {
            try { Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "schtasks.exe"), "/Run /TN " + TaskName) { UseShellExecute = false, CreateNoWindow = true }); }
            catch {}
        }
        internal static bool NewerRelease(Dictionary<string, object> release) {
            if (release == null) return false;
            object value;
            Version version;
            if (!release.TryGetValue("version", out value) || !Version.TryParse(Convert.ToString(value), out version) || version.Revision < 0) return false;
            return version > Assembly.GetExecutingAssembly().GetName().Version;
        }
        /// <summary>
        /// Requires a 64-character lowercase hex sha256 and a payload of at most 24 MiB that
        /// matches the declared size. It then hashes the bytes and returns the hash when it
        /// matches. A missing key throws.
        /// </summary>
        internal static string VerifyRelease(byte[] bytes, Dictionary<string, object> release) {
            string expected = Convert.ToString(release["sha256"]);
            if (!Regex.IsMatch(expected, "^[a-f0-9]{64}$") || bytes.Length > 24 * 1024 * 1024 || bytes.Length != Convert.ToInt32(release["size"]))
                throw new InvalidDataException("Invalid update size or hash");
            string actual;
            // BitConverter gives "AB-CD-…". Removing the dashes and lowercasing makes it the same
            // form as the expected value.
            using (SHA256 hash = SHA256.Create()) actual = BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            if (actual != expected) throw new InvalidDataException("Update hash mismatch");
            return actual;
        }
        static void Update(Dictionary<string, object> release) {
            CredentialMaintenance.Update(release);
        }
        /// <summary>
        /// Returns 0 on success and 1 when not running as SYSTEM, when the cutover is blocked, or
        /// on any error. The steps run in order: identity, cutover, path check, fetch, then remove
        /// or update.
        /// </summary>
        internal static int Maintain() {
            if (!WindowsIdentity.GetCurrent().IsSystem) return 1;
            if (CutoverBlocked()) return 1;
            try {
                string path = ConnectionPath(null);
                StateSecurity.ValidatePath(Path.GetDirectoryName(path), path);
                InstallationState state = Fetch(path);
                if (state.uninstall) { CredentialMaintenance.Remove(); return 0; }
                // A disabled installation is left as it is even when a newer release is offered.
                if (state.enabled && NewerRelease(state.release)) Update(state.release);
                return 0;
            } catch { return 1; }
        }
    }
}
