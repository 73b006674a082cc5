using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Flare;
using Xunit;

/// <summary>
/// UI tests share static state (branding, form factories) and one message loop, so they run one at
/// a time.
/// </summary>
[CollectionDefinition("ui", DisableParallelization = true)]
public class UiCollection { }

/// <summary>Runs under Xvfb (xvfb-run -a); per-user state goes to UiTestHome.</summary>
[Collection("ui")]
public class FormsTests {
    /// <summary>
    /// Runs before each test so every test starts from an empty brand.
    /// </summary>
    public FormsTests() { System.IO.Directory.CreateDirectory(UiTestHome.Data); AppBranding.SetForTests(new CompanyBranding()); }

    static IEnumerable<Control> All(Control root) { foreach (Control child in root.Controls) { yield return child; foreach (Control inner in All(child)) yield return inner; } }
    /// <summary>
    /// Hidden controls are skipped, so a page switch shows up as the new page's controls appearing.
    /// </summary>
    static T Named<T>(Control root, string name) where T : Control { return All(root).OfType<T>().FirstOrDefault(c => c.AccessibleName == name && c.Visible); }
    static void Until(Func<bool> done) {
        var clock = Stopwatch.StartNew();
        // Pumps the message loop so work posted back to the UI thread can finish, and gives up
        // after 20 seconds.
        while (!done()) { Assert.True(clock.Elapsed < TimeSpan.FromSeconds(20), "timed out"); Application.DoEvents(); Thread.Sleep(10); }
    }

    [Fact]
    public void WelcomeRegistersTheTypedEmailAndShowsTheConnectedPage() {
        string asked = null;
        // The registration delegate records the address it was asked to look up.
        using (var form = new WelcomeForm(System.IO.Path.Combine(UiTestHome.Folder(), "connection.json"), address => { asked = address; return new RequesterProfile { email = address, name = "Ada Lovelace" }; })) {
            form.Show();
            // The typed address is trimmed before lookup, as asserted below.
            Named<TextBox>(form, "Your email").Text = "  ada@example.com ";
            Named<Button>(form, "Connect my account").PerformClick();
            Until(() => Named<Panel>(form, "Registration complete") != null);
            Assert.Equal("ada@example.com", asked);
            Panel page = Named<Panel>(form, "Registration complete");
            Assert.Contains(All(page), c => c.Text == "Welcome, Ada Lovelace!");
            Assert.NotNull(Named<TextBox>(page, "Mobile phone (optional)"));
            Assert.Contains(RequesterStore.LoadAccount().users, p => p.email == "ada@example.com" && p.name == "Ada Lovelace");
        }
    }

    /// <summary>
    /// Supplies one impact and one urgency option instead of asking the broker, and counts saves
    /// instead of sending.
    /// </summary>
    sealed class FixedContext : TicketContextPanel {
        internal int saves;
        internal FixedContext(SavedFlare flare) : base(flare) { }
        internal override void LoadOptions() { ShowOptions(new TicketContextOptions { impact = new[] { new ContextOption { id = 1, name = "Just me" } }, urgency = new[] { new ContextOption { id = 4, name = "Today" } } }); }
        internal override void SaveQuietly() { saves++; }
    }

    [Fact]
    public void ReceiptPrefillsTheLookedUpMobileAndQueuesTheUsersChangeOnClose() {
        RequesterStore.Add("Ada", "ada@example.com");
        var saved = new SavedFlare { id = "00112233445566778899aabbccddeeff", folder = UiTestHome.Folder(), requesterEmail = "ada@example.com", deliveryConfirmed = true, relayAccepted = true, haloTicketId = "4711", ticketUrl = "https://help.example.com/4711" };
        FixedContext context = null;
        // Both hooks are static and are cleared in finally so other tests get the defaults.
        RequestForm.ContextPanelFactory = flare => context = new FixedContext(flare);
        // pending = true is what produces the "awaiting update" label.
        RequestForm.MobileContactLookup = id => id == saved.id ? new MobileContactSnapshot { number = "+44 7700 900123", pending = true } : null;
        try {
            var form = new RequestForm("test", new List<Activity>(), null, new List<ReplayFrame>());
            form.Show();
            form.ShowSuccess(saved);
            TextBox mobile = Named<TextBox>(form, "Mobile phone (optional)");
            // The mobile number is filled in asynchronously, so the test waits for it.
            Until(() => mobile.Text == "+44 7700 900123");
            Assert.Contains(All(form), c => c is Label && c.Text == "Mobile number saved — awaiting update (optional)");
            Assert.Contains(All(form), c => c is Button && c.Text == "View Ticket #4711" && c.Enabled);
            Assert.True(All(context).OfType<ComboBox>().All(box => box.Enabled && box.Items.Count == 1));
            mobile.Text = "+44 7700 900999";
            // Closing saves the context once and queues the edited mobile in the default outbox
            // folder.
            form.Close();
            Assert.Equal(1, context.saves);
            Assert.Equal("+44 7700 900999", OptionalUpdateOutbox.PendingMobile(saved, "ada@example.com"));
        } finally { RequestForm.ContextPanelFactory = null; RequestForm.MobileContactLookup = null; }
    }
}
