/*
 * Runs a first-run registration dialog and the relay calls behind it. The user enters an email,
 * which is saved locally through RequesterStore. A thread-pool worker then asks the relay to link
 * that email to this computer, and the result is passed back to the UI thread, which shows either
 * an error or a completion page offering an optional mobile number. Branding changes from
 * AppBranding are re-applied on the UI thread, and the window height is refitted for the connected
 * and branded states. RegistrationClient and TicketContextClient post to relay endpoints, turn 422
 * replies with a known error code into RelayUserError, and reject replies that do not confirm the
 * requested change.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace Flare {
/// <summary>
/// Acts as a small state machine. connecting blocks user closing while the worker runs, connected
/// switches to the completion page and a taller window, and closeReady lets the mobile follow-up
/// start at most once.
/// </summary>
sealed class WelcomeForm : Form {
	readonly TextBox email = new TextBox();
	readonly Panel body = new Panel { BackColor = Color.White };
	readonly Label feedback = new Label();
	readonly Label emailHint, introductionHint;
	readonly SoftButton register = new SoftButton(true);
	readonly string connection;
	/// <summary>
	/// Called on a worker thread with the trimmed email; a caller may supply one, otherwise it
	/// posts to the relay through RegistrationClient.Associate.
	/// </summary>
	readonly Func<string, RequesterProfile> associate;
	readonly SoftSurface introduction;
	readonly PictureBox logo = new CompanyLogoBox();
	readonly Label companyLabel = new Label();
	/// <summary>
	/// Rebuilt with each connection page; ApplyBranding rewrites its text only while connecting.
	/// </summary>
	Label connectionMessage;
	TextBox mobile;
	Label mobileFeedback;
	bool connecting, connected, closeReady;
	string registeredEmail;
	/// <summary>
	/// Each of ShowConnecting and ShowConnected removes and disposes the previous panel before
	/// building a new one, so at most one is attached.
	/// </summary>
	Panel connectionPage;
	Icon configuredIcon;

	/// <summary>
	/// A null registration makes the other constructor fall back to the relay association.
	/// </summary>
	internal WelcomeForm(string connectionPath) : this(connectionPath, null) {}
	internal WelcomeForm(string connectionPath, Func<string, RequesterProfile> registration) {
		// A null or blank path resolves to Flare\connection.json under the common application data
		// folder.
		connection = string.IsNullOrWhiteSpace(connectionPath) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Flare", "connection.json") : connectionPath;
		// The default lambda reads the connection field, so it uses the resolved path, not the raw
		// argument.
		associate = registration ?? (address => RegistrationClient.Associate(connection, address));
		AutoScaleMode = AutoScaleMode.Dpi;
		Text = "Welcome to flare"; ClientSize = new Size(520, 650);
		StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox = false; MinimizeBox = false; BackColor = Color.White;
		Font = new Font("Segoe UI", 10F); ForeColor = RequestStyle.Ink;
		AddLabel(Controls, "flare.", 32, 18, 452, 64, new Font("Segoe UI", 39, FontStyle.Bold), RequestStyle.Coral);
		AddLabel(Controls, "Welcome to flare", 34, 94, 452, 34, new Font("Segoe UI", 21, FontStyle.Bold), RequestStyle.Ink);
		AddLabel(Controls, "A little help when IT hits the fan.", 34, 137, 452, 32, Font, RequestStyle.Muted);
		// Holds the email form; connection pages are placed over these same bounds while it is
		// hidden.
		body.SetBounds(32, 187, 456, 228); Controls.Add(body);
		AddLabel(body.Controls, "Your email", 2, 0, 452, 24, Font, RequestStyle.Ink);
		// Prefills the email stored for this computer, or an empty field when none is stored.
		AddField(body, email, 29, 456); email.Text = RequesterStore.Load(null).email ?? ""; email.MaxLength = 254; email.AccessibleName = "Your email"; email.TabIndex = 0;
		emailHint = AddLabel(body.Controls, "Use your support email to connect your account and this computer.", 2, 88, 452, 48, Font, RequestStyle.Muted);
		// Shares its position with emailHint; ShowError hides the hint and shows this label in its
		// place.
		feedback.SetBounds(2, 88, 452, 58); feedback.ForeColor = Color.FromArgb(160, 50, 35); feedback.BackColor = Color.White;
		feedback.AccessibleName = "Registration status"; feedback.Visible = false; body.Controls.Add(feedback); feedback.BringToFront();
		register.Text = "Connect my account"; register.SetBounds(0, 158, 456, 48); register.TabIndex = 1; register.AccessibleName = "Connect my account";
		body.Controls.Add(register); AcceptButton = register;
		introduction = new SoftSurface { Fill = Color.FromArgb(255, 246, 242), Edge = Color.FromArgb(249, 218, 207), BackColor = Color.White };
		introduction.SetBounds(32, 432, 456, 142); Controls.Add(introduction);
		{ var label = AddLabel(introduction.Controls, "Something isn’t working?", 18, 14, 420, 26, new Font("Segoe UI", 12F, FontStyle.Bold), RequestStyle.Ink); label.BackColor = Color.Transparent; }
		introductionHint = AddLabel(introduction.Controls, "Send a flare to give support a clearer picture.", 18, 43, 420, 24, Font, RequestStyle.Muted); introductionHint.BackColor = Color.Transparent;
		var howItWorks = new SoftButton(false) { Text = "How flare works", Font = new Font("Segoe UI", 11F, FontStyle.Bold), BackColor = introduction.Fill, AccessibleName = "How flare works" };
		howItWorks.SetBounds(18, 78, 420, 46); introduction.Controls.Add(howItWorks);
		howItWorks.Click += delegate { using (var info = new FlareInfoForm()) info.ShowDialog(this); };
		AppBranding.ConfigureLogo(logo);
		logo.Location = new Point(32, 599); Controls.Add(logo);
		companyLabel.SetBounds(32, 667, 456, 24); companyLabel.TextAlign = ContentAlignment.MiddleCenter; companyLabel.ForeColor = RequestStyle.Muted; Controls.Add(companyLabel);
		AppBranding.Start(connectionPath);
		ApplyBranding();
		AppBranding.Changed += BrandingChanged;
		// Branding is applied again once the form is shown, and the caret is placed after any
		// prefilled email.
		Shown += delegate { ApplyBranding(); email.Focus(); email.Select(email.TextLength, 0); };
		register.Click += delegate {
			// Validation happens before anything is saved, so an invalid entry leaves the stored
			// requester unchanged.
			if (!RequesterStore.ValidEmail(email.Text)) { ShowError("Enter a valid email address."); return; }
			string address = email.Text.Trim();
			// The email is stored before the network call, so a later failure still leaves it
			// saved, as the generic error message tells the user.
			if (RequesterStore.Add("", address, null) == null) { ShowError("Could not save your email. Please try again."); return; }
			// Setting connecting here makes OnClosing cancel user closes until the worker reports
			// back.
			ShowConnecting();
			ThreadPool.QueueUserWorkItem(_ => {
				RequesterProfile person = null; string error = null;
				// A RelayUserError carries a message meant for the user and is shown as is; any
				// other exception becomes the generic retry message.
				try { person = associate(address); }
				catch (RelayUserError failure) { error = failure.Message; }
				catch { error = "We couldn’t confirm the connection. Your email is saved; please try again when connected."; }
				// If the handle is destroyed between this check and BeginInvoke, the
				// InvalidOperationException is caught and the result is dropped.
				if (IsDisposed) return;
				try {
					BeginInvoke(new MethodInvoker(delegate {
						connecting = false;
						// On failure, the email form is restored and the progress page is hidden
						// rather than disposed.
						if (error != null) { body.Visible = true; connectionPage.Visible = false; ShowError(error); return; }
						// A null profile from the association becomes a profile holding only the
						// entered address.
						ShowConnected(person ?? new RequesterProfile { email = address });
					}));
				} catch (InvalidOperationException) {}
			});
		};
		// Starting height is 712 with branding or 600 without; ApplyBranding uses the same pair
		// before connection.
		FormClosing += OnClosing; WindowFit.Apply(this, AppBranding.Current.HasBranding ? 712 : 600);
	}

	/// <summary>
	/// Swaps the email form for a progress page and clears AcceptButton, so pressing Enter cannot
	/// start a second registration while one is running.
	/// </summary>
	internal void ShowConnecting() {
		connecting = true; body.Visible = false;
		if (connectionPage != null) { Controls.Remove(connectionPage); connectionPage.Dispose(); }
		connectionPage = new Panel { BackColor = Color.White, AccessibleName = "Connecting your account and computer" };
		connectionPage.Bounds = body.Bounds;
		Controls.Add(connectionPage); connectionPage.BringToFront();
		AddLabel(connectionPage.Controls, "Connecting you…", 0, 25, 456, 40, new Font("Segoe UI", 22F, FontStyle.Bold), RequestStyle.Ink).TextAlign = ContentAlignment.MiddleCenter;
		connectionMessage = AddLabel(connectionPage.Controls, "We’re connecting your user account and this computer with " + AppBranding.SupportTeam + ".", 12, 83, 432, 56, Font, RequestStyle.Muted);
		connectionMessage.TextAlign = ContentAlignment.MiddleCenter;
		var progress = new ProgressBar { Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30, AccessibleName = "Registration in progress" };
		progress.SetBounds(64, 164, 328, 8); connectionPage.Controls.Add(progress);
		AddLabel(connectionPage.Controls, "We’ll welcome you as soon as it’s confirmed.", 12, 189, 432, 26, new Font("Segoe UI", 9F), RequestStyle.Muted).TextAlign = ContentAlignment.MiddleCenter;
		AcceptButton = null;
	}
	/// <summary>
	/// Returns to the email form with the message in place of the hint. It resets connecting so the
	/// window can be closed again and gives Enter back to the Connect button.
	/// </summary>
	void ShowError(string message) { connecting = false; body.Visible = true; emailHint.Visible = false; feedback.Text = message; feedback.Visible = true; AcceptButton = register; email.Focus(); }

	/// <summary>
	/// Builds the completion page. It stores the confirmed name and email locally, then moves the
	/// introduction and logo down and grows the window to 730, or 846 with branding, to fit the
	/// 370-high panel. The mobile field is prefilled from any stored account entry whose email
	/// matches, ignoring case.
	/// </summary>
	internal void ShowConnected(RequesterProfile person) {
		connecting = false; connected = true; registeredEmail = person.email;
		// When this save fails, the message at the bottom of the page reports that details were
		// not saved on this PC.
		var requesterSaved = RequesterStore.Add(person.name ?? "", registeredEmail, null) != null;
		body.Visible = false;
		if (connectionPage != null) { Controls.Remove(connectionPage); connectionPage.Dispose(); connectionPage = null; }
		connectionPage = new Panel { BackColor = Color.White, AccessibleName = "Registration complete" };
		connectionPage.SetBounds(32, 187, 456, 370);
		Controls.Add(connectionPage); connectionPage.BringToFront();
		// The company label sits 4 pixels below the logo; for example, a logo 60 high at 741 puts
		// it at 805.
		introduction.Top = 574; logo.Top = 741; companyLabel.Top = logo.Top + AppBranding.LogoHeight + 4;
		WindowFit.Apply(this, AppBranding.Current.HasBranding ? 846 : 730);
		AddLabel(connectionPage.Controls, "✓ You’re all set", 0, 0, 456, 34, new Font("Segoe UI", 14F, FontStyle.Bold), Color.FromArgb(44, 128, 92)).TextAlign = ContentAlignment.MiddleCenter;
		var greeting = string.IsNullOrWhiteSpace(person.name) ? "Welcome aboard!" : "Welcome, " + person.name.Trim() + "!";
		AddLabel(connectionPage.Controls, greeting, 0, 44, 456, 64, new Font("Segoe UI", 21F, FontStyle.Bold), RequestStyle.Ink).TextAlign = ContentAlignment.MiddleCenter;
		connectionMessage = AddLabel(connectionPage.Controls, "Your " + AppBranding.SupportLabel + " account is ready.\nHelp is now a flare away.", 6, 116, 444, 48, Font, RequestStyle.Muted);
		connectionMessage.TextAlign = ContentAlignment.MiddleCenter;
		AddLabel(connectionPage.Controls, "Please provide mobile phone number", 2, 174, 452, 24, Font, RequestStyle.Ink);
		mobile = new TextBox { MaxLength = 40, AccessibleName = "Mobile phone (optional)" };
		AddField(connectionPage, mobile, 203, 456);
		// Find returns null when no stored user matches, which leaves the mobile field empty.
		var stored = RequesterStore.LoadAccount(null).users.Find(p => string.Equals(p.email, registeredEmail, StringComparison.OrdinalIgnoreCase));
		mobile.Text = stored == null ? "" : stored.mobile ?? "";
		AddLabel(connectionPage.Controls, ContactPrivacy.MobileNotice, 2, 254, 452, 46, new Font("Segoe UI", 8.5F), RequestStyle.Muted);
		mobileFeedback = AddLabel(connectionPage.Controls, requesterSaved ? "" : "Connected, but your details could not be saved on this PC.", 2, 305, 452, 22, new Font("Segoe UI", 9F), RequestStyle.Muted);
		var done = new SoftButton(true) { Text = "Done", AccessibleName = "Finish registration" };
		done.SetBounds(0, 328, 456, 42);
		done.Click += delegate { Close(); };
		connectionPage.Controls.Add(done); AcceptButton = done; done.Focus();
	}

	/// <summary>
	/// Only closes started by the user are handled, and a close is cancelled while connecting.
	/// After a connection, the first close with a number that ValidMobile accepts queues a local
	/// save and a relay save. Each save swallows its own failure, so a failed local save does not
	/// stop the relay save.
	/// </summary>
	void OnClosing(object sender, FormClosingEventArgs e) {
		if (e.CloseReason != CloseReason.UserClosing) return;
		if (connecting) { e.Cancel = true; return; }
		if (!connected || closeReady || mobile == null) return;
		// Set before validation, so later close attempts skip this block even when the number was
		// rejected.
		closeReady = true;
		string number = mobile.Text.Trim();
		// Copied to locals so the follow-up delegate does not read the form's fields or the
		// TextBox after the form closes.
		string address = registeredEmail; string path = connection;
		if (!RequesterStore.ValidMobile(number)) return;
		QuietFollowUp.Run(delegate {
			try { RequesterStore.SaveMobile(address, number, null); } catch {}
			try { RegistrationClient.SaveRegistrationMobile(path, address, number); } catch {}
		});
	}

	/// <summary>
	/// Returns the label so callers can adjust alignment or background afterwards.
	/// </summary>
	static Label AddLabel(Control.ControlCollection controls, string text, int x, int y, int width, int height, Font font, Color color) { var label = new Label { Text = text, Font = font, ForeColor = color }; label.SetBounds(x,y,width,height); controls.Add(label); return label; }
	/// <summary>
	/// Draws a 46-high SoftSurface as the field frame and insets a borderless TextBox 14 pixels in
	/// and 13 down; a width of 456 gives a box 428 wide. Focus changes set FieldFocused and repaint
	/// the surface.
	/// </summary>
	static void AddField(Control parent, TextBox box, int y, int width) { var surface = new SoftSurface(); surface.SetBounds(0,y,width,46); parent.Controls.Add(surface); box.BorderStyle = BorderStyle.None; box.Font = new Font("Segoe UI", 11F); box.ForeColor = RequestStyle.Ink; box.SetBounds(14, y+13, width-28, 24); parent.Controls.Add(box); box.BringToFront(); box.GotFocus += delegate { surface.FieldFocused = true; surface.Invalidate(); }; box.LostFocus += delegate { surface.FieldFocused = false; surface.Invalidate(); }; }

	/// <summary>
	/// Runs ApplyBranding on the UI thread through BeginInvoke. Events raised before the handle
	/// exists or after disposal are ignored.
	/// </summary>
	void BrandingChanged() {
		if (IsDisposed || !IsHandleCreated) return;
		try { BeginInvoke(new MethodInvoker(ApplyBranding)); } catch (InvalidOperationException) {}
	}

	/// <summary>
	/// The old icon is detached from the form before it is disposed, then the new one is kept so it
	/// can be disposed later.
	/// </summary>
	void ApplyAppIcon() {
		var next = AppBranding.WindowIcon();
		if (configuredIcon != null) { Icon = null; configuredIcon.Dispose(); }
		configuredIcon = next;
		Icon = next;
	}

	/// <summary>
	/// Shows the logo only when an image exists, and shows the company name as text only when there
	/// is no image and the name is not blank. It then refreshes the support wording and the window
	/// height.
	/// </summary>
	void ApplyBranding() {
		ApplyAppIcon();
		var branding = AppBranding.Current;
		var image = AppBranding.Logo(branding);
		// The previous logo image is disposed before being replaced.
		if (logo.Image != null) logo.Image.Dispose();
		logo.Image = image; logo.Visible = image != null; logo.AccessibleName = branding.companyName ?? "Company logo";
		companyLabel.Top = logo.Top + logo.Height + 4;
		companyLabel.Text = branding.companyName ?? ""; companyLabel.Visible = image == null && !string.IsNullOrWhiteSpace(companyLabel.Text);
		introductionHint.Text = "Send a flare to give " + AppBranding.SupportLabel + " a clearer picture.";
		emailHint.Text = "Use your " + AppBranding.SupportLabel + " email to connect your account and this computer with " + AppBranding.SupportTeam + ".";
		register.Text = string.IsNullOrWhiteSpace(branding.companyName) ? "Connect my account" : "Connect with " + branding.companyName;
		// Chooses among four heights: 846 or 730 once connected, otherwise 712 or 600, depending
		// on branding.
		WindowFit.Apply(this, connected ? (branding.HasBranding ? 846 : 730) : (branding.HasBranding ? 712 : 600));
		// Only the progress page's message is rewritten; the completion page reuses
		// connectionMessage for different text.
		if (connecting && connectionMessage != null)
			connectionMessage.Text = "We’re connecting your user account and this computer with " + AppBranding.SupportTeam + ".";
	}

	/// <summary>
	/// Unsubscribes from the static AppBranding.Changed event and disposes the configured icon and
	/// logo image that this form created.
	/// </summary>
	protected override void Dispose(bool disposing) {
		if (disposing) { AppBranding.Changed -= BrandingChanged; if (configuredIcon != null) { Icon = null; configuredIcon.Dispose(); configuredIcon = null; } }
		if (disposing && logo != null && logo.Image != null) { logo.Image.Dispose(); logo.Image = null; }
		base.Dispose(disposing);
	}
}

/// <summary>
/// Modal dialog explaining how to use flare. It disposes its own window icon and removes its
/// branding subscription when it closes, and refreshes the shortcut text on branding changes.
/// </summary>
sealed class FlareInfoForm : Form {
	readonly Label shortcutInstructions;
	internal FlareInfoForm(){
		var appIcon = AppBranding.WindowIcon();
		if (appIcon != null) { Icon = appIcon; FormClosed += delegate { appIcon.Dispose(); }; }
		AutoScaleMode = AutoScaleMode.Dpi;
		Text="How flare works"; ClientSize=new Size(520,510); StartPosition=FormStartPosition.CenterParent;
		FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=false; MinimizeBox=false; ShowInTaskbar=false;
		BackColor=Color.White; Font=new Font("Segoe UI",10F); ForeColor=RequestStyle.Ink;
		AddLabel("Something isn’t working?", 28, 24, 38, new Font("Segoe UI",21,FontStyle.Bold), RequestStyle.Ink);
		AddLabel("Send a flare while the problem is happening. It helps " + AppBranding.SupportTeam + " see what’s going on and start investigating.", 28, 76, 58, Font, RequestStyle.Ink);
		AddLabel("Flare collects a snapshot of your computer’s state, including diagnostic information. You can also include screenshots and recent activity to show what happened.", 28, 144, 82, Font, RequestStyle.Muted);
		AddLabel("Ways to open flare", 28, 238, 29, new Font("Segoe UI",12,FontStyle.Bold), RequestStyle.Ink);
		shortcutInstructions = AddLabel("", 28, 278, 86, Font, RequestStyle.Ink);
		ApplyShortcutInstructions();
		AppBranding.Changed += BrandingChanged;
		FormClosed += delegate { AppBranding.Changed -= BrandingChanged; };
		AddLabel("Tell us what isn’t working and add a few details, then send up a flare. You can review the screenshots before sending.", 28, 375, 55, Font, RequestStyle.Muted);
		var ok = new SoftButton(true) { Text="Got it", DialogResult=DialogResult.OK, AccessibleName="Close flare information" };
		ok.SetBounds(28, 446, 464, 44); Controls.Add(ok); AcceptButton=ok; CancelButton=ok;
	}

	void BrandingChanged() {
		if (IsDisposed || !IsHandleCreated) return;
		try { BeginInvoke(new MethodInvoker(ApplyShortcutInstructions)); } catch (InvalidOperationException) {}
	}

	void ApplyShortcutInstructions() {
		// A ShortcutNumber of 0 switches the second step to a message that keyboard launch is
		// disabled.
		shortcutInstructions.Text = "1. Click the Send a flare desktop icon.\n2. " + (Program.ShortcutNumber == 0 ? "Keyboard launch is disabled." : "Press " + Program.ShortcutName + " on your keyboard.") + "\n3. Choose Send a flare from the support tray menu.";
	}
	Label AddLabel(string text,int x,int y,int height,Font font,Color color){var label=new Label{Text=text,Font=font,ForeColor=color};label.SetBounds(x,y,464,height);Controls.Add(label);return label;}
}

static class RegistrationClient {
	internal static MobileContactSnapshot ContactMobile(string flareId, string path = null) {
		// Requires exactly 32 lowercase hex characters before the id is placed into the endpoint
		// path.
		if (!Regex.IsMatch(flareId ?? "", @"\A[a-f0-9]{32}\z")) throw new InvalidDataException("Invalid report reference");
		var result = Post(path, "/v1/flares/" + flareId + "/contact-mobile", null);
		object mobileValue; string mobile;
		// Returns null when there is no reply, the key is missing, the value is not a string, or
		// ValidMobile rejects it.
		if (result == null || !result.TryGetValue("contactMobile", out mobileValue) || !(mobileValue is string) || !RequesterStore.ValidMobile(mobile = (string)mobileValue)) return null;
		// pending is true only when the reply holds contactMobilePending as the boolean true.
		return new MobileContactSnapshot {
			number = mobile.Trim(),
			pending = result.ContainsKey("contactMobilePending") && Equals(result["contactMobilePending"], true)
		};
	}
	/// <summary>
	/// A reply that is accepted but queued counts as success; otherwise the reply must report
	/// updated as true or an InvalidDataException is thrown.
	/// </summary>
	internal static void SaveMobile(string email, string mobile, string flareId, string path = null) {
		var result = Post(path, "/v1/contact-mobile", new { email=email, mobile=mobile, flareId=flareId });
		if (OptionalUpdateSaved(result)) return;
		if (!result.ContainsKey("updated") || !Equals(result["updated"], true)) throw new InvalidDataException("Mobile update not confirmed");
	}
	/// <summary>
	/// True only for accepted true, queued true and updated false; for example, {accepted:true,
	/// queued:true, updated:false} gives true, and a missing queued key gives false.
	/// </summary>
	internal static bool OptionalUpdateSaved(Dictionary<string, object> result) {
		object accepted, queued, updated;
		return result.TryGetValue("accepted", out accepted) && Equals(accepted, true) &&
			result.TryGetValue("queued", out queued) && Equals(queued, true) &&
			result.TryGetValue("updated", out updated) && Equals(updated, false);
	}
	/// <summary>
	/// Unlike SaveMobile, a queued reply is not accepted here; only updated true counts as success.
	/// </summary>
	internal static void SaveRegistrationMobile(string path, string email, string mobile) {
		var result = Post(path, "/v1/register/mobile", new { email=email, mobile=mobile, name=Environment.MachineName });
		if (!result.ContainsKey("updated") || !Equals(result["updated"], true)) throw new InvalidDataException("Mobile update not confirmed");
	}
	/// <summary>
	/// Succeeds only when the reply's registered value is true, and falls back to a profile with
	/// only the email when ReadRequester returns null.
	/// </summary>
	internal static RequesterProfile Associate(string path, string email) {
		var result = Post(path, "/v1/register", new { email=email, name=Environment.MachineName });
		if (!result.ContainsKey("registered") || !Equals(result["registered"], true)) throw new InvalidDataException("Registration not confirmed");
		return RelayClient.ReadRequester(result, email) ?? new RequesterProfile { email = email };
	}

	/// <summary>
	/// A 422 reply whose errorCode maps to a user message is rethrown as RelayUserError. Other
	/// codes, and other HTTP errors, are rethrown unchanged.
	/// </summary>
	internal static Dictionary<string, object> Post(string path, string endpoint, object value) {
		try {
			return Credentials.ClientAdapter.Open(path).Post(endpoint, value);
		} catch (Credentials.BrokerHttpError error) {
			if (error.status == 422 && error.body != null) {
				object codeValue;
				var code = error.body.TryGetValue("errorCode", out codeValue) ? Convert.ToString(codeValue) : "";
				var message = RelayClient.UserMessage(code);
				if (message != null) throw new RelayUserError(code, message);
			}
			throw;
		}
	}
}

sealed class ContextOption {
	public int id { get; set; }
	public string name { get; set; }
	/// <summary>
	/// Returns the name, so a list control bound to these options displays it.
	/// </summary>
	public override string ToString() { return name; }
}
sealed class TicketContextOptions {
	public ContextOption[] impact { get; set; }
	public ContextOption[] urgency { get; set; }
}
static class TicketContextClient {
	internal static TicketContextOptions Options(string flareId, string path = null) {
		var value = RegistrationClient.Post(path, "/v1/flares/" + Uri.EscapeDataString(flareId) + "/context-options", null);
		// Serializes the reply dictionary and deserializes it again to convert it into the typed
		// options object.
		var serializer = new JavaScriptSerializer(); var options = serializer.Deserialize<TicketContextOptions>(serializer.Serialize(value));
		Validate(options.impact); Validate(options.urgency); return options;
	}
	static void Validate(ContextOption[] values) {
		// Each list must hold between 1 and 200 entries.
		if (values == null || values.Length == 0 || values.Length > 200) throw new InvalidDataException("Invalid context choices");
		var ids = new HashSet<int>();
		// Every id must be positive and unique within its list, and every name must be non-blank
		// and at most 200 characters.
		foreach (var value in values) if (value == null || value.id <= 0 || !ids.Add(value.id) || string.IsNullOrWhiteSpace(value.name) || value.name.Length > 200) throw new InvalidDataException("Invalid context choice");
	}
	/// <summary>
	/// Returns "Saved" when the relay queued the change, or "Applied" when it reports updated and
	/// echoes the same ids. For example, sending impact 2 and urgency 3 and getting back impact 1
	/// throws, because the echoed impact does not match.
	/// </summary>
	internal static string Update(string flareId, string email, int impact, int urgency, string path = null) {
		if (impact <= 0 || urgency <= 0) throw new InvalidDataException("Select both impact and urgency.");
		var result = RegistrationClient.Post(path, "/v1/flares/" + Uri.EscapeDataString(flareId) + "/context", new { email=email, impact=impact, urgency=urgency });
		if (RegistrationClient.OptionalUpdateSaved(result)) return "Saved";
		object updated, confirmedImpact, confirmedUrgency;
		if (!result.TryGetValue("updated", out updated) || !Equals(updated, true) || !result.TryGetValue("impact", out confirmedImpact) || !result.TryGetValue("urgency", out confirmedUrgency) || Convert.ToInt32(confirmedImpact) != impact || Convert.ToInt32(confirmedUrgency) != urgency) throw new InvalidDataException("Ticket update not confirmed");
		return "Applied";
	}
}
}
