using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Flare {
sealed class RequestForm : Form {
    string requesterName = "";
    readonly TextBox requesterEmail = new TextBox();
    readonly SoftButton personArrow = new SoftButton(false) { DropGlyph = true, TabStop = false, AccessibleName = "Choose a previous user" };
    readonly ContextMenuStrip peopleMenu = new ContextMenuStrip();
    string selectedPersonId;
    readonly AutoScrollTextBox issue = new AutoScrollTextBox();
    readonly ModernSubjectBox category = new ModernSubjectBox();
    readonly CheckBox capture = new CheckBox();
    readonly Label serviceNote = new Label();
    readonly Label status = new Label();
    readonly Button review = new SoftButton(false);
    readonly Button send = new SoftButton(true);
    readonly PictureBox supportLogo = new CompanyLogoBox();
    readonly Label supportCompany = new Label();
    byte[] screenshot;
    readonly System.Collections.Generic.List<Activity> activity;
    readonly string source;
    /// <summary>
    /// The capture start time is fixed in round-trip format when the form is created, not when Send
    /// is pressed.
    /// </summary>
    readonly string captureStarted = DateTime.UtcNow.ToString("o");
    readonly Task<DiagnosticReport> diagnosticSnapshot;
    readonly System.Collections.Generic.List<ReplayFrame> frames;
    SavedFlare completedFlare;
    Panel successPage;
    Label sendingProgress;
    bool deliveryBusy;
    int layoutHeight = 712;
    Button callSupport, emailSupport;
    TextBox successMobile;
    bool mobileCloseReady;
    TicketContextPanel successContext;
    MobilePrefillGuard mobileGuard;
    Label mobilePrompt;
    Action<MobileContactSnapshot> receiptMobilePrefill;
    internal static Func<SavedFlare, TicketContextPanel> ContextPanelFactory = null;
    internal static Func<string, MobileContactSnapshot> MobileContactLookup = null;
    Icon configuredIcon;

    internal static string DetailsPrompt(string subject) {
        switch (subject) {
        case "Computer issues": return "Is it slow, frozen, restarting, or showing an error?";
        case "App or website problem": return "Which app or website? What happens?";
        case "Sign-in or password help": return "What are you trying to sign into? What message appears?";
        case "Internet, Wi-Fi or VPN trouble": return "What can't you connect to?";
        case "Email, Outlook or Teams issues": return "What isn't working? Which app are you using?";
        case "Printer, scanner or device problem": return "Which device? What happens when you use it?";
        case "Request a service": return "What do you need? Include any helpful details.";
        default: return "Tell us what's going on.";
        }
    }

    public RequestForm(string trigger, System.Collections.Generic.List<Activity> recent, byte[] image, System.Collections.Generic.List<ReplayFrame> history) {
        source = trigger;
        activity = recent;
        screenshot = image;
        frames = history;
        // Diagnostics start collecting as soon as the form opens. Send waits on Result from the
        // worker thread, not from the UI.
        diagnosticSnapshot = Task.Factory.StartNew(Diagnostics.Collect);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "Flare"; ClientSize = new Size(520, 712); FormBorderStyle = FormBorderStyle.None; MaximizeBox = false; MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen; BackColor = Color.White; ForeColor = RequestStyle.Ink;
        Font = new Font("Segoe UI", 10f); DoubleBuffered = true; AccessibleName = "Flare support request";

        Label title = LabelAt("flare.", 32, 20, 64); title.Width = 225;
        title.Font = new Font("Segoe UI", 39f, FontStyle.Bold); title.ForeColor = RequestStyle.Coral; title.Width = TextRenderer.MeasureText(title.Text, title.Font).Width;
        Label tagline = LabelAt("When IT hits the fan.", title.Left, 87, 24); tagline.Width = title.Width;
        tagline.TextAlign = ContentAlignment.MiddleCenter; tagline.ForeColor = RequestStyle.Muted;
        SoftButton close = new SoftButton(false) { Text = "", CloseGlyph = true, BackColor = Color.FromArgb(255, 253, 252), TabStop = true, AccessibleName = "Close Flare" };
        close.SetBounds(452, 20, 36, 36); close.Font = new Font("Segoe UI", 18f); close.TabIndex = 7;
        close.Click += delegate { Close(); }; Controls.Add(close);
        MouseDown += DragHeader; title.MouseDown += DragHeader; tagline.MouseDown += DragHeader;

        RequesterProfile savedRequester = RequesterStore.Load();
        requesterName = savedRequester.name ?? "";
        LabelAt("Your email", 32, 138, 24);
        Field(requesterEmail, new Rectangle(32, 167, 456, 46), false);
        requesterEmail.Text = savedRequester.email ?? "";
        requesterEmail.MaxLength = 254;
        requesterEmail.AccessibleName = "Your email";
        requesterEmail.TabIndex = 0;
        requesterEmail.TextChanged += delegate {
            // Each keystroke reloads the account and matches the trimmed email against remembered
            // people, ignoring case. If nothing matches, the name becomes an empty string and the
            // previous person's name is not kept.
            requesterName = (RequesterStore.LoadAccount().users.Find(delegate(RequesterProfile p) { return string.Equals(p.email, requesterEmail.Text.Trim(), StringComparison.OrdinalIgnoreCase); }) ?? new RequesterProfile()).name ?? "";
        };
        FormClosing += SaveMobileOnClose;
        FormClosed += delegate { RememberRequester(); LocalFlare.CleanupAfterClose(completedFlare); };

        LabelAt("What's going on?", 32, 226, 24);
        SoftSurface categorySurface = new SoftSurface();
        categorySurface.SetBounds(32, 255, 456, 46);
        Controls.Add(categorySurface);
        category.SetBounds(46, 265, 428, 26);
        category.DropDownStyle = ComboBoxStyle.DropDown;
        category.FlatStyle = FlatStyle.Flat;
        category.BackColor = Color.White;
        category.ForeColor = RequestStyle.Ink;
        category.Items.AddRange(new object[] {"Computer issues", "App or website problem", "Sign-in or password help", "Internet, Wi-Fi or VPN trouble", "Email, Outlook or Teams issues", "Printer, scanner or device problem", "Something else isn’t working", "Request a service"});
        category.SelectedIndex = -1;
        category.Text = "";
        category.MaxLength = 120;
        category.AutoCompleteMode = AutoCompleteMode.None;
        category.TabIndex = 2;
        category.AccessibleName = "What's going on?";
        Controls.Add(category);
        category.BringToFront();
        category.TextChanged += delegate {
            issue.Placeholder = DetailsPrompt(category.Text);
            bool service = category.Text == "Request a service"; capture.Visible = review.Visible = !service; serviceNote.Visible = service; send.Text = service ? "Send a request" : "Send up a flare";
        };
        category.SelectedIndexChanged += delegate {
            // Choosing the catch-all entry clears the box so the user types their own subject.
            if (!Equals(category.SelectedItem, "Something else isn’t working")) return;
            // The reset is deferred with BeginInvoke because changing the selection and text
            // inside SelectedIndexChanged would be overwritten when the combo box finishes its own
            // update. The check is repeated because the selection may have changed by the time the
            // reset runs.
            category.BeginInvoke(new MethodInvoker(delegate {
                if (!Equals(category.SelectedItem, "Something else isn’t working")) return;
                category.SelectedIndex = -1; category.Text = ""; category.Focus(); category.SelectionStart = 0;
            }));
        };

        SoftButton categoryArrow = new SoftButton(false) { DropGlyph = true, TabStop = false, AccessibleName = "Choose a common subject" };
        categoryArrow.SetBounds(440, 261, 40, 34);
        Controls.Add(categoryArrow);
        categoryArrow.BringToFront();
        categoryArrow.Click += delegate {
            category.Focus();
            category.DroppedDown = !category.DroppedDown;
            category.ReserveArrowSpace();
        };
        category.DropDownClosed += delegate { category.ReserveArrowSpace(); };
        category.GotFocus += delegate { categorySurface.FieldFocused = true; categorySurface.Invalidate(); };
        category.LostFocus += delegate { categorySurface.FieldFocused = false; categorySurface.Invalidate(); };
        LabelAt("A few details", 32, 315, 24);
        Field(issue, new Rectangle(32, 344, 456, 94), true);
        issue.MaxLength = 2000;
        issue.ScrollBars = ScrollBars.Vertical;
        issue.UpdateScroll();
        issue.TabIndex = 3;
        issue.AccessibleName = "A few details";
        issue.Placeholder = DetailsPrompt(category.Text);

        capture.SetBounds(34, 447, 326, 34); capture.TextAlign = ContentAlignment.MiddleLeft; capture.CheckAlign = ContentAlignment.MiddleLeft; capture.Text = "Include screenshots + recent activity"; capture.Checked = true;
        capture.Font = new Font("Segoe UI", 10f); capture.ForeColor = RequestStyle.Ink; capture.TabIndex = 4; Controls.Add(capture);
        review.Text = "&Review"; review.TabStop = true; review.AccessibleName = "Review captured screenshots";
        review.SetBounds(366, 447, 122, 34); review.TabIndex = 5; Controls.Add(review);
        review.Click += delegate { using(PreviewForm preview = new PreviewForm(frames, screenshot, delegate(byte[] value) { screenshot = value; })) preview.ShowDialog(this); };
        serviceNote.SetBounds(34, 447, 452, 40); serviceNote.Text = "Flare suppressed - screenshots and recent activity aren’t included."; serviceNote.ForeColor = RequestStyle.Muted; serviceNote.Font = new Font("Segoe UI", 9f); serviceNote.Visible = false; serviceNote.TextAlign = ContentAlignment.MiddleLeft;
        Controls.Add(serviceNote);
        send.SetBounds(32, 496, 456, 50); send.Text = "Send up a flare"; send.TabIndex = 6; Controls.Add(send);
        status.SetBounds(32, 553, 456, 22); status.Text = ""; status.ForeColor = RequestStyle.Muted;
        status.Font = new Font("Segoe UI", 8f); status.TextAlign = ContentAlignment.MiddleCenter; Controls.Add(status);
        AppBranding.ConfigureLogo(supportLogo);
        supportLogo.Location = new Point(32, 600);
        supportLogo.AccessibleName = "Company logo";
        Controls.Add(supportLogo);
        supportCompany.SetBounds(32, 668, 456, 24);
        supportCompany.TextAlign = ContentAlignment.MiddleCenter;
        supportCompany.ForeColor = RequestStyle.Muted;
        Controls.Add(supportCompany);
        AppBranding.Start();
        ApplyBranding();
        AppBranding.Changed += BrandingChanged;
        personArrow.SetBounds(440, 173, 40, 34); Controls.Add(personArrow); personArrow.BringToFront();
        personArrow.Click += delegate { RefreshPeople(); peopleMenu.Show(personArrow, new Point(personArrow.Width, personArrow.Height), ToolStripDropDownDirection.BelowLeft); };
        peopleMenu.Font = new Font("Segoe UI", 11f); peopleMenu.BackColor = Color.White;
        RefreshPeople();
        // Focus is set after Shown with BeginInvoke, once the window is visible. A valid saved
        // email skips straight to the subject. Selecting at TextLength puts the caret at the end
        // without highlighting the address.
        Shown += delegate { ApplyBranding(); BeginInvoke(new MethodInvoker(delegate { if (RequesterStore.ValidEmail(requesterEmail.Text)) category.Focus(); else requesterEmail.Focus(); requesterEmail.Select(requesterEmail.TextLength, 0); })); };
        FormClosing += delegate(object sender, FormClosingEventArgs e) {
            // A close the user starts is refused while a send is running, or while Send is
            // disabled for any reason other than the finished receipt. Closes from Windows
            // shutdown or code still go through.
            if ((deliveryBusy || (!send.Enabled && send.Text != "Flare saved locally")) && e.CloseReason == CloseReason.UserClosing) {
                e.Cancel = true;
                status.Text = "Finishing your request…";
            }
        };
        send.Click += delegate {
            // The email, subject and details must all be non-blank before the email format is
            // checked.
            if (string.IsNullOrWhiteSpace(requesterEmail.Text) || string.IsNullOrWhiteSpace(category.Text) || string.IsNullOrWhiteSpace(issue.Text)) { status.Text = "Add your email, a subject and a few details first."; return; }
            if (!RequesterStore.ValidEmail(requesterEmail.Text)) { status.Text = "Enter a valid email address."; requesterEmail.Focus(); return; }
            RememberRequester();
            send.Enabled = false;
            string requester = requesterName;
            string emailAddress = requesterEmail.Text.Trim();
            string description = issue.Text.Trim();
            string selectedCategory = category.Text.Trim();
            bool serviceRequest = selectedCategory == "Request a service";
            // Capture and delivery happen in one background action so the form stays responsive.
            bool wantsCapture = !serviceRequest && capture.Checked;
            // More than one remembered person means this PC is shared, and that flag travels with
            // the evidence.
            bool isSharedRequester = RequesterStore.LoadAccount().users.Count > 1;
            // Everything the worker needs is copied into locals here on the UI thread. The worker
            // never reads the controls, and later edits cannot change what is sent.
            string personId = selectedPersonId;
            byte[] selectedImage = wantsCapture ? screenshot : null;
            // The lists are copied because the completion handler clears the originals on the UI
            // thread while the worker may still be reading the copies.
            System.Collections.Generic.List<Activity> selectedActivity = wantsCapture ? new System.Collections.Generic.List<Activity>(activity) : new System.Collections.Generic.List<Activity>();
            System.Collections.Generic.List<ReplayFrame> selectedFrames = wantsCapture ? new System.Collections.Generic.List<ReplayFrame>(frames) : new System.Collections.Generic.List<ReplayFrame>();
            requesterEmail.Enabled = category.Enabled = issue.Enabled = capture.Enabled = review.Enabled = personArrow.Enabled = false;
            status.Text = serviceRequest ? "Saving your request…" : "Collecting diagnostics and saving…";
            deliveryBusy = true;
            ShowSending(serviceRequest, status.Text);
            ThreadPool.QueueUserWorkItem(delegate {
                    SavedFlare response = null;
                    try {
                        response = serviceRequest
                            ? Evidence.SaveService(source, requester, description, emailAddress, personId)
                            : Evidence.Save(source, requester, selectedCategory, description, "", selectedActivity, selectedImage, selectedFrames, captureStarted, diagnosticSnapshot.Result, emailAddress, personId, isSharedRequester);
                    } catch { }
                    // Delivery runs on this pool thread after the local save, so a relay failure
                    // still leaves a saved flare, and the receipt page reports it.
                    if (response != null) RelayClient.Send(response, new Action<string>(DeliveryProgress), null);
                    // The user may have closed the window while the work ran. BeginInvoke on a
                    // disposed form throws InvalidOperationException, which is also caught below
                    // for the race between this check and the call.
                    if (IsDisposed || !IsHandleCreated) return;
                    try {
                        BeginInvoke(new MethodInvoker(delegate {
                            deliveryBusy = false;
                            if (response != null) {
                                // Clear the live capture only when delivery reported no error.
                                if (string.IsNullOrEmpty(response.deliveryErrorCode)) { screenshot = null; activity.Clear(); frames.Clear(); }
                                status.Text = response.deliveryConfirmed ? "Your support ticket has been created." : response.deliveryError;
                                send.Text = "Flare saved locally";
                                ShowSuccess(response);
                            } else {
                                // Saving failed; restore the form so the user can try again.
                                if (successPage != null) { Controls.Remove(successPage); successPage.Dispose(); successPage = null; sendingProgress = null; }
                                // Only controls whose top edge lies between 132 and 667 belong to
                                // the request form. The header, the close button and the branding
                                // at the bottom stay visible across form, sending and receipt
                                // pages.
                                foreach (Control control in Controls) if (!ReferenceEquals(control, supportLogo) && !ReferenceEquals(control, supportCompany) && control.Top >= 132 && control.Top < 667) control.Visible = true;
                                capture.Visible = review.Visible = !serviceRequest; serviceNote.Visible = serviceRequest;
                                RefreshPeople(); SetDeliveryLayout(false);
                                status.Text = "Could not save. Your details are still here. Try again.";
                                send.Enabled = requesterEmail.Enabled = category.Enabled = issue.Enabled = capture.Enabled = review.Enabled = personArrow.Enabled = true;
                            }
                        }));
                    } catch (InvalidOperationException) { }
            });
        };
        WindowFit.Apply(this, 712);
    }

    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);
    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    /// <summary>
    /// Heights are 712 for the form, 784 for sending and a receipt that was not sent, and 880 for a
    /// receipt that was sent. The logo sits 64 plus 28 or 48 above the bottom. For example, 880 -
    /// (64 + 28) puts it at 788, and the company label goes 68 below that.
    /// </summary>
    void SetDeliveryLayout(bool delivery, bool mobileNotice = false) {
        layoutHeight = delivery ? (mobileNotice ? 880 : 784) : 712;
        supportLogo.Top = layoutHeight - (AppBranding.LogoHeight + (mobileNotice ? 28 : 48));
        supportCompany.Top = supportLogo.Top + AppBranding.LogoHeight + 4;
        WindowFit.Apply(this, layoutHeight);
        Invalidate();
    }

    void ShowSending(bool serviceRequest, string message) {
        SetDeliveryLayout(true);
        if (successPage != null) { Controls.Remove(successPage); successPage.Dispose(); }
        foreach (Control control in Controls) if (!ReferenceEquals(control, supportLogo) && !ReferenceEquals(control, supportCompany) && control.Top >= 132 && control.Top < 667) control.Visible = false;
        Panel page = new Panel { BackColor = Color.White, AccessibleName = "Sending to support" };
        // The page height follows the layout height minus 240. That is 544 at 784 and 640 at 880,
        // which leaves room for the branding underneath.
        successPage = page; page.SetBounds(24, 132, 472, layoutHeight - 240); Controls.Add(page); page.BringToFront();
        Label heading = new Label { Text = serviceRequest ? "Sending your request…" : "Sending your flare…", Font = new Font("Segoe UI", 22f, FontStyle.Bold), ForeColor = RequestStyle.Ink, TextAlign = ContentAlignment.MiddleCenter };
        heading.SetBounds(20, 112, 432, 48); page.Controls.Add(heading);
        ProgressBar bar = new ProgressBar { Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30 }; bar.SetBounds(76, 246, 320, 8); page.Controls.Add(bar);
        sendingProgress = new Label { Text = message, Font = new Font("Segoe UI", 10f), ForeColor = RequestStyle.Muted, TextAlign = ContentAlignment.MiddleCenter, AccessibleName = "Delivery progress" };
        sendingProgress.SetBounds(20, 282, 432, 64); page.Controls.Add(sendingProgress);
        Label saved = new Label { Text = "Keep this window open. Your local copy stays safe until delivery is confirmed.", Font = new Font("Segoe UI", 9f), ForeColor = RequestStyle.Muted, TextAlign = ContentAlignment.MiddleCenter };
        saved.SetBounds(20, 376, 432, 64); page.Controls.Add(saved);
    }

    // Sets the receipt heading and shows the review note only while company approval is pending.
    static void ApplyReceiptCaption(SavedFlare saved, Label heading, Label note) {
        heading.Text = saved.companyReviewPending
            ? "Saved in Flare Relay"
            : (saved.serviceRequest ? (saved.IsSent ? "Your request is sent" : "Your request is saved") : (saved.IsSent ? "Your flare is sent" : "Your flare is saved"));
        heading.Height = saved.companyReviewPending ? 32 : (saved.IsSent ? 46 : 32);
        note.Visible = saved.companyReviewPending;
    }

    // Polls for the company-review release in the background. Only visibility changes
    // happen on the UI thread; the relay check itself just updates the shared saved flare.
    void PollTicket(SavedFlare saved, Panel page, Button ticket, Label heading, Label reviewNote) {
        ThreadPool.QueueUserWorkItem(delegate {
            // Stop polling after a short while rather than keeping a background worker busy.
            DateTime deadline = DateTime.UtcNow.AddSeconds(90);
            while (!IsDisposed && !page.IsDisposed && DateTime.UtcNow < deadline) {
                bool wasPending = saved.companyReviewPending;
                bool ready = false; try { ready = RelayClient.RefreshReceipt(saved); } catch { }
                if (wasPending != saved.companyReviewPending) {
                    try { BeginInvoke(new MethodInvoker(delegate { if (!page.IsDisposed) ApplyReceiptCaption(saved, heading, reviewNote); })); } catch (InvalidOperationException) { }
                }
                if (ready) {
                    try { BeginInvoke(new MethodInvoker(delegate {
                        if (page.IsDisposed || ticket.IsDisposed) return;
                        ApplyReceiptCaption(saved, heading, reviewNote);
                        ticket.Text = "View Ticket #" + saved.haloTicketId;
                        ticket.Enabled = !string.IsNullOrWhiteSpace(saved.ticketUrl);
                        // The mobile prefill is offered only if this receipt is still the current
                        // one. A retry or a new receipt replaces both completedFlare and
                        // receiptMobilePrefill.
                        if (ReferenceEquals(completedFlare, saved) && receiptMobilePrefill != null)
                            receiptMobilePrefill(new MobileContactSnapshot { number = saved.contactMobile, pending = saved.contactMobilePending });
                    })); } catch (InvalidOperationException) { }
                    return;
                }
                Thread.Sleep(1500);
            }
        });
    }

    // Saving is deliberately silent: the user can close the receipt without waiting on a
    // network call. The write happens in the background and never reports an error.
    void SaveMobileOnClose(object sender, FormClosingEventArgs e) {
        // This runs only once per receipt (mobileCloseReady), only when the user closes the window
        // and no delivery is running, and only for a flare that was sent.
        if (e.CloseReason != CloseReason.UserClosing || deliveryBusy || mobileCloseReady || completedFlare == null || !completedFlare.IsSent) return;
        mobileCloseReady = true;
        // Persist the ticket context before queuing the mobile update.
        if (successContext != null && !successContext.IsDisposed) successContext.SaveQuietly();
        string number = successMobile == null || successMobile.IsDisposed ? "" : successMobile.Text.Trim();
        string address = requesterEmail.Text.Trim();
        // Nothing is queued unless the number differs from the baseline that was shown or
        // prefilled, so closing without edits sends no update.
        if (mobileGuard == null || !mobileGuard.Changed(number)) return;
        try { OptionalUpdateOutbox.QueueCurrent(completedFlare, address, 0, 0, number); } catch { }
        QuietFollowUp.Run(delegate {
            // Remember the mobile number for this address on this PC too.
            try { RequesterStore.SaveMobile(address, number); } catch { }
            OptionalUpdateOutbox.DrainCurrent();
        });
    }

    void DeliveryProgress(string message) {
        if (IsDisposed || !IsHandleCreated) return;
        try { BeginInvoke(new MethodInvoker(delegate { status.Text = message; if (sendingProgress != null && !sendingProgress.IsDisposed) sendingProgress.Text = message; })); }
        catch (InvalidOperationException) { }
    }

    internal void ShowSuccess(SavedFlare saved) {
        receiptMobilePrefill = null;
        // These two delivery errors mean the support desk could not match the email to one person.
        // The form is restored instead of the receipt, with the error in red, so the user can
        // correct the address and send again.
        if (saved.deliveryErrorCode == "requester_not_found" || saved.deliveryErrorCode == "requester_ambiguous") {
            if (successPage != null) { Controls.Remove(successPage); successPage.Dispose(); successPage = null; }
            sendingProgress = null;
            // Clearing completedFlare keeps SaveMobileOnClose and the ticket poll from acting on
            // this rejected flare.
            completedFlare = null;
            foreach (Control control in Controls) if (!ReferenceEquals(control, supportLogo) && !ReferenceEquals(control, supportCompany) && control.Top >= 132 && control.Top < 667) control.Visible = true;
            bool service = category.Text == "Request a service";
            capture.Visible = review.Visible = !service;
            serviceNote.Visible = service;
            send.Enabled = requesterEmail.Enabled = category.Enabled = issue.Enabled = capture.Enabled = review.Enabled = personArrow.Enabled = true;
            send.Text = service ? "Send a request" : "Send up a flare";
            RefreshPeople(); SetDeliveryLayout(false);
            status.ForeColor = Color.FromArgb(160, 50, 35);
            status.Text = saved.deliveryError;
            requesterEmail.Focus();
            return;
        }
        sendingProgress = null;
        // The name returned by support is adopted only when the sent flare's email still matches
        // the box, ignoring case. An address edited since then does not get someone else's name.
        if (saved.IsSent && string.Equals(saved.requesterEmail, requesterEmail.Text.Trim(), StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(saved.requesterName)) { requesterName = saved.requesterName; RememberRequester(); }
        bool mobileNotice = saved.IsSent;
        SetDeliveryLayout(true, mobileNotice);
        completedFlare = saved;
        if (successPage != null) { Controls.Remove(successPage); successPage.Dispose(); }
        foreach (Control control in Controls) if (!ReferenceEquals(control, supportLogo) && !ReferenceEquals(control, supportCompany) && control.Top >= 132 && control.Top < 667) control.Visible = false;
        Panel page = new Panel { BackColor = Color.White, AccessibleName = "Flare saved" };
        successPage = page; page.SetBounds(24, 132, 472, layoutHeight - 240); Controls.Add(page); page.BringToFront();
        Func<string, int, int, Font, Color, Label> text = delegate(string value, int y, int height, Font font, Color color) {
            Label label = new Label { Text = value, Font = font, ForeColor = color, TextAlign = ContentAlignment.MiddleCenter };
            label.SetBounds(20, y, 432, height); page.Controls.Add(label); return label;
        };
        Panel check = new Panel { BackColor = Color.White }; check.SetBounds(212, 10, 48, 54); page.Controls.Add(check);
        check.Paint += delegate(object sender, PaintEventArgs e) {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen pen = new Pen(Color.FromArgb(49, 196, 83), 4f)) { pen.StartCap = pen.EndCap = LineCap.Round; pen.LineJoin = LineJoin.Round; e.Graphics.DrawLines(pen, new Point[] {new Point(9, 28), new Point(19, 39), new Point(39, 12)}); }
        };
        Label heading = text(saved.serviceRequest ? (saved.IsSent ? "Your request is sent" : "Your request is saved") : (saved.IsSent ? "Your flare is sent" : "Your flare is saved"), 66, 46, new Font("Segoe UI", 22f, FontStyle.Bold), RequestStyle.Ink);
        Label reviewNote = text("Awaiting company approval.", 102, 22, new Font("Segoe UI", 10f), RequestStyle.Muted);
        ApplyReceiptCaption(saved, heading, reviewNote);
        if (!saved.IsSent) text("Saved on this PC. It hasn’t been sent to support yet.", 102, 30, new Font("Segoe UI", 10f), RequestStyle.Muted);
        Label feedback; page.Controls.Add(feedback = new Label { Text = saved.IsSent ? "" : (saved.deliveryError ?? "Your report is kept on this PC until delivery is confirmed."), ForeColor = RequestStyle.Muted, TextAlign = ContentAlignment.MiddleCenter }); feedback.SetBounds(20, 342, 432, 64);
        Action<string> open = delegate(string target) {
            try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
            catch { feedback.Text = "Windows couldn’t open that link. Use the support details below."; }
        };
        Func<string, int, int, int, bool, Action, Button> button = delegate(string label, int x, int y, int width, bool primary, Action action) {
            Button b = new SoftButton(primary) { Text = label }; b.SetBounds(x, y, width, 44); b.Click += delegate { action(); }; page.Controls.Add(b); return b;
        };
        Button viewFlare = button(saved.serviceRequest ? "View request" : "View flare", 8, saved.IsSent ? 124 : 144, 456, true, delegate { open(Path.Combine(saved.folder, "summary.html")); });
        // Until the local copy can be removed, the ticket id is not known, so the button shows a
        // generic label. PollTicket renames it later.
        Button ticket = button(saved.CanRemoveLocalCopy ? "View Ticket #" + saved.haloTicketId : "View ticket", 8, saved.IsSent ? 180 : 196, 220, false,
            delegate { if (!string.IsNullOrWhiteSpace(saved.ticketUrl)) open(saved.ticketUrl); });
        // Until Halo has returned an id there is no ticket to open.
        ticket.Enabled = saved.CanRemoveLocalCopy && !string.IsNullOrWhiteSpace(saved.ticketUrl);
        callSupport = null;
        // The subject is escaped for the mailto link. The button is hidden by ApplyBranding when
        // no support email is configured.
        emailSupport = button("Email " + AppBranding.SupportLabel, 244, saved.IsSent ? 180 : 196, 220, false, delegate { open("mailto:" + AppBranding.Current.supportEmail + "?subject=" + Uri.EscapeDataString(saved.TicketReplySubject)); });
        ApplyBranding();
        if (saved.IsSent) {
            feedback.SetBounds(8, 528, 456, 20);
            TicketContextPanel context = ContextPanelFactory == null ? new TicketContextPanel(saved) : ContextPanelFactory(saved);
            context.SetBounds(8, 244, 456, 124);
            page.Controls.Add(context);
            successContext = context;
            context.LoadOptions();
            mobilePrompt = new Label { Text = "Please provide your mobile number (optional)", Font = new Font("Segoe UI", 11f, FontStyle.Bold), ForeColor = RequestStyle.Coral, TextAlign = ContentAlignment.MiddleCenter };
            mobilePrompt.SetBounds(20, 388, 432, 26); page.Controls.Add(mobilePrompt);
            SoftSurface mobileSurface = new SoftSurface();
            mobileSurface.SetBounds(8, 418, 456, 44);
            page.Controls.Add(mobileSurface);
            TextBox mobile = new MobileNumberBox { MaxLength = 40, AccessibleName = "Mobile phone (optional)", BorderStyle = BorderStyle.None, Font = new Font("Segoe UI", 11f), ForeColor = RequestStyle.Ink, BackColor = Color.White };
            mobile.SetBounds(22, 430, 428, 25); page.Controls.Add(mobile); mobile.BringToFront();
            mobile.GotFocus += delegate { mobileSurface.FieldFocused = true; mobileSurface.Invalidate(); };
            mobile.LostFocus += delegate { mobileSurface.FieldFocused = false; mobileSurface.Invalidate(); };
            text(ContactPrivacy.MobileNotice, 474, 48, new Font("Segoe UI", 8.5f), RequestStyle.Muted);
            RequesterProfile person = RequesterStore.LoadAccount().users.Find(delegate(RequesterProfile x) { return string.Equals(x.email, requesterEmail.Text.Trim(), StringComparison.OrdinalIgnoreCase); });
            string pending = OptionalUpdateOutbox.PendingMobile(saved, requesterEmail.Text.Trim());
            // A pending number takes precedence and gets its own prompt.
            mobileGuard = new MobilePrefillGuard(pending ?? (person == null ? "" : person.mobile));
            mobile.Text = mobileGuard.baseline;
            successMobile = mobile; mobileCloseReady = false;
            if (mobileGuard.baseline != "") mobilePrompt.Text = (pending != null ? "Mobile number saved — awaiting update (optional)" : "Mobile number on file — update if needed (optional)");
            // An explicit user edit before an async lookup finishes always wins. Only
            // a programmatic assignment is not counted as an edit.
            bool assigning = false;
            mobile.TextChanged += delegate(object sender, EventArgs e) { if (!assigning) mobileGuard.touched = true; };
            Action<MobileContactSnapshot> prefill = delegate(MobileContactSnapshot snapshot) {
                // The prefill is skipped if the receipt was replaced, if the box already holds any
                // text, or if the guard refuses the number. It never overwrites what the user
                // typed.
                if (snapshot == null || page.IsDisposed || mobile.IsDisposed || !ReferenceEquals(completedFlare, saved) || !ReferenceEquals(successMobile, mobile) || mobile.Text.Trim() != "" || !mobileGuard.Prefill(snapshot.number)) return;
                assigning = true;
                try {
                    mobile.Text = mobileGuard.baseline;
                    mobilePrompt.Text = snapshot.pending ? "Mobile number saved — awaiting update (optional)" : "Mobile number on file — update if needed (optional)";
                } finally { assigning = false; }
            };
            ThreadPool.QueueUserWorkItem(delegate {
                try {
                    MobileContactSnapshot snapshot = MobileContactLookup == null ? RegistrationClient.ContactMobile(saved.id) : MobileContactLookup(saved.id);
                    if (!IsDisposed && IsHandleCreated) BeginInvoke(new MethodInvoker(delegate { prefill(snapshot); }));
                } catch { }
            });
            // Lets the ticket poll refresh the mobile prefill for this receipt.
            receiptMobilePrefill = prefill;
            // The number carried on the saved flare is applied immediately. The server lookup
            // above may replace it later only while the box is still empty.
            prefill(new MobileContactSnapshot { number = saved.contactMobile, pending = saved.contactMobilePending });
            Button close = button("Done", 8, 548, 456, true, delegate { Close(); }); ((SoftButton)close).Positive = true;
        } else {
            Button retry = null;
            // The retry handler refers to its own button, so the variable is declared before the
            // assignment. A retry ends in ShowSuccess again, which rebuilds the receipt for sent
            // or unsent.
            retry = button("Retry sending", 20, 414, 208, true, delegate {
                retry.Enabled = false; deliveryBusy = true;
                ShowSending(saved.serviceRequest, "Connecting to Flare Relay…");
                ThreadPool.QueueUserWorkItem(delegate { RelayClient.Send(saved, new Action<string>(DeliveryProgress)); if (!IsDisposed) try { BeginInvoke(new MethodInvoker(delegate { deliveryBusy = false; ShowSuccess(saved); })); } catch (InvalidOperationException) { } });
            });
            // While the relay asks for a delay, Retry stays disabled. The one-second timer
            // re-enables it once the delay reaches 0 and is disposed with the page.
            int retryDelay = RelayClient.RetryDelaySeconds(saved);
            if (retryDelay > 0) {
                retry.Enabled = false; var retryTimer = new System.Windows.Forms.Timer { Interval = 1000 };
                retryTimer.Tick += delegate { if (page.IsDisposed || retry.IsDisposed) { retryTimer.Dispose(); return; } if (RelayClient.RetryDelaySeconds(saved) == 0) { retry.Enabled = true; retryTimer.Dispose(); } };
                page.Disposed += delegate { retryTimer.Dispose(); };
                retryTimer.Start();
            }
            Button close = button("Done", 244, 414, 208, true, delegate { Close(); }); ((SoftButton)close).Positive = true;
        }
        // Assumes saved.id has at least eight characters. The short reference is the first eight,
        // uppercased.
        text("Reference · " + saved.id.Substring(0, 8).ToUpperInvariant(), saved.IsSent ? 600 : 478, 28, new Font("Segoe UI", 8f), Color.FromArgb(148, 155, 165));
        viewFlare.Focus();
        // Until the ticket id is confirmed, poll the relay for it in the background.
        if (saved.IsSent && !saved.CanRemoveLocalCopy) PollTicket(saved, page, ticket, heading, reviewNote);
    }

    void RefreshPeople() {
        peopleMenu.Items.Clear();
        System.Collections.Generic.List<RequesterProfile> people = RequesterStore.LoadAccount().users;
        foreach (RequesterProfile person in people)
            if (RequesterStore.ValidEmail(person.email)) {
                ToolStripMenuItem choice = new ToolStripMenuItem(string.IsNullOrWhiteSpace(person.name) ? person.email : person.name + " · " + person.email);
                choice.Click += delegate { ChoosePerson(person); };
                peopleMenu.Items.Add(choice);
            }
        // The chooser arrow appears only when at least two valid people are remembered. The email
        // box narrows by 42 pixels to make room for it.
        personArrow.Visible = peopleMenu.Items.Count > 1;
        requesterEmail.Width = personArrow.Visible ? 386 : 428;
    }
    void ChoosePerson(RequesterProfile person) {
        if (person == null) return;
        // The person is selected in the store first. On failure the form keeps the current
        // requester and only reports the error.
        if (!RequesterStore.Select(person.id)) { status.Text = "Could not select this person. Try again."; return; }
        selectedPersonId = person.id; requesterName = person.name ?? ""; requesterEmail.Text = person.email; status.Text = "";
    }
    /// <summary>
    /// Invalid addresses are never remembered. After a successful add, the menu is rebuilt so the
    /// new person appears.
    /// </summary>
    void RememberRequester() { if (!RequesterStore.ValidEmail(requesterEmail.Text)) return; RequesterProfile person = RequesterStore.Add(requesterName, requesterEmail.Text); if (person == null) { status.Text = "Could not remember your contact details on this PC."; return; } selectedPersonId = person.id; RefreshPeople(); }
    Label LabelAt(string text, int x, int y, int height) { Label l = new Label { Text = text, BackColor = Color.Transparent }; l.SetBounds(x, y, 456, height); Controls.Add(l); return l; }
    void Field(TextBox field, Rectangle box, bool multiline) {
        SoftSurface surface = new SoftSurface();
        surface.Bounds = box; Controls.Add(surface);
        field.Multiline = multiline; field.BorderStyle = BorderStyle.None; field.BackColor = Color.White; field.ForeColor = RequestStyle.Ink; field.Font = new Font("Segoe UI", 11f);
        field.SetBounds(box.X + 14, box.Y + 12, box.Width - 28, multiline ? box.Height - 24 : 25); Controls.Add(field); field.BringToFront();
        field.GotFocus += delegate { surface.FieldFocused = true; surface.Invalidate(); };
        field.LostFocus += delegate { surface.FieldFocused = false; surface.Invalidate(); };
    }
    protected override CreateParams CreateParams { get { CreateParams cp = base.CreateParams; cp.ClassStyle |= 0x00020000; return cp; } }
    protected override void WndProc(ref Message message) {
        const int WmNcCalcSize = 0x0083, WmNcHitTest = 0x0084;
        if (message.Msg == WmNcCalcSize) {
            // The client area is shrunk by one pixel on each side of the proposed rectangle, which
            // keeps a thin edge around the borderless window.
            WindowRect r = (WindowRect)Marshal.PtrToStructure(message.LParam, typeof(WindowRect));
            r.left += 1; r.top += 1; r.right -= 1; r.bottom -= 1;
            Marshal.StructureToPtr(r, message.LParam, false); message.Result = IntPtr.Zero; return;
        }
        // Every hit test answers as client area, so the window cannot be resized from its edges.
        // Dragging goes only through DragHeader.
        if (message.Msg == WmNcHitTest) { message.Result = new IntPtr(1); return; }
        base.WndProc(ref message);
    }
    protected override void OnHandleCreated(EventArgs e) {
        base.OnHandleCreated(e);
        // The attribute call fails on Windows versions without it. The exception is ignored and
        // the window keeps square corners.
        try { int corner = 2; DwmSetWindowAttribute(Handle, 33, ref corner, 4); } catch { }
    }
    /// <summary>
    /// Clicks on the form itself drag only within the top 116 pixels. The title and tagline labels
    /// drag from anywhere on them.
    /// </summary>
    void DragHeader(object sender, MouseEventArgs e) { if (e.Button == MouseButtons.Left && (!ReferenceEquals(sender, this) || e.Y < 116)) { ReleaseCapture(); SendMessage(Handle, 0xA1, new IntPtr(2), IntPtr.Zero); } }
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Drawing is scaled against the 520-pixel design width, so the gradient and divider follow
        // the DPI scaling.
        float scale = Width / 520f;
        using (Brush brush = new LinearGradientBrush(new Rectangle(0, 0, Width, (int)(120 * scale)), Color.FromArgb(255, 244, 235), Color.White, 0f)) e.Graphics.FillRectangle(brush, 0, 0, Width, (int)(120 * scale));
        if (AppBranding.Current.HasBranding)
            using (Pen divider = new Pen(Color.FromArgb(238, 240, 243))) e.Graphics.DrawLine(divider, 32 * scale, supportLogo.Top - (23 * scale), (520 - 32) * scale, supportLogo.Top - (23 * scale));
    }
    void BrandingChanged() { if (!IsDisposed && IsHandleCreated) { try { BeginInvoke(new MethodInvoker(ApplyBranding)); } catch (InvalidOperationException) { } } }
    void ApplyAppIcon() {
        Icon branded = AppBranding.WindowIcon();
        // The old icon is detached before it is disposed, so the form never holds a disposed icon.
        if (configuredIcon != null) { Icon = null; configuredIcon.Dispose(); }
        configuredIcon = branded;
        Icon = branded;
    }
    void ApplyBranding() {
        ApplyAppIcon();
        CompanyBranding brand = AppBranding.Current;
        Image image = AppBranding.Logo(brand);
        // The previous logo image is disposed before it is replaced. Each branding change loads a
        // new image.
        if (supportLogo.Image != null) supportLogo.Image.Dispose();
        supportLogo.Image = image; supportLogo.Visible = image != null; supportLogo.AccessibleName = brand.companyName ?? "Company logo";
        supportCompany.Text = brand.companyName ?? "";
        // The company name appears as text only when there is no logo image.
        supportCompany.Visible = image == null && !string.IsNullOrWhiteSpace(supportCompany.Text);
        if (callSupport != null && !callSupport.IsDisposed) callSupport.Visible = !string.IsNullOrWhiteSpace(brand.supportPhone);
        if (emailSupport != null && !emailSupport.IsDisposed) { emailSupport.Text = "Email " + AppBranding.SupportLabel; emailSupport.Visible = !string.IsNullOrWhiteSpace(brand.supportEmail); }
        Invalidate();
    }
    protected override void Dispose(bool disposing) {
        if (disposing) {
            AppBranding.Changed -= BrandingChanged;
            if (configuredIcon != null) { Icon = null; configuredIcon.Dispose(); configuredIcon = null; }
        }
        if (disposing && supportLogo.Image != null) { supportLogo.Image.Dispose(); supportLogo.Image = null; }
        base.Dispose(disposing);
    }
    [StructLayout(LayoutKind.Sequential)] struct WindowRect { internal int left, top, right, bottom; }
}
}
