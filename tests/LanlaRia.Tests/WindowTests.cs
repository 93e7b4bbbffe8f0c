/*
 * Tests the Setup window and, through the manager alias, the Manager window on the shared window
 * thread. The Setup test starts from a stored German choice, checks that Install waits on the
 * licence box and that switching to English both relabels and persists, then stores German again.
 * The Manager test checks the five sections' titles and that they sit side by side when the window
 * is wide and stack when it is narrow.
 */
extern alias manager;
using LanlaRia.HQPlayerBridge.Installer;
using ManagerForm = manager::LanlaRia.HQPlayerBridge.Installer.MainForm;
using ManagerLanguage = manager::LanlaRia.HQPlayerBridge.Installer.LanguagePreference;

namespace LanlaRia.Tests;

public class WindowTests
{
    [Fact]
    public void SetupWindowGatesInstallOnTheLicenceAndSwitchesLanguage() => Ui.Run(() =>
    {
        LanguagePreference.Save(UiLanguage.De);
        var form = new MainForm(false);
        form.Show();
        Assert.True(Ui.Until(() => form.Visible));
        var install = Ui.Field<Button>(form, "installButton");
        var licence = Ui.Field<CheckBox>(form, "licenseCheck");
        Assert.Equal("LanlaRia HQPlayer Bridge Setup 5.0.3", form.Text);
        Assert.False(install.Enabled);
        licence.Checked = true;
        // Checking the licence box enables Install at once.
        Assert.True(install.Enabled);
        Ui.Field<Button>(form, "languageEnButton").PerformClick();
        Assert.True(Ui.Until(() => install.Text == "Install"));
        Assert.Equal("I accept the license terms (EULA).", licence.Text);
        Ui.Field<Button>(form, "closeButton").PerformClick();
        Assert.True(Ui.Until(() => form.IsDisposed));

        // A new form built without Show already reads English, so the switch was stored.
        var again = new MainForm(false);
        Assert.Equal("Install", Ui.Field<Button>(again, "installButton").Text);
        again.Dispose();
        LanguagePreference.Save(UiLanguage.De);
    });

    [Fact]
    public void ManagerWindowLaysOutFiveSectionsInOneOrTwoColumns() => Ui.Run(() =>
    {
        ManagerLanguage.Save(manager::LanlaRia.HQPlayerBridge.Installer.UiLanguage.En);
        var form = new ManagerForm(false);
        form.Show();
        Assert.True(Ui.Until(() => form.Visible));
        var surface = form.Controls.OfType<Panel>().Single(control => control.GetType().Name == "CompactManagerSurface");
        var sections = surface.Controls.OfType<GroupBox>().ToArray();
        Assert.Equal(["Status", "Administration", "Connection Inspector", "Certificates and license terms", "Actions"],
            sections.Select(section => section.Text));
        form.Width = 1320;
        // At 1320 wide the third section stands beside the first at the same top; at 700 it moves
        // below the second and every section stays within the surface.
        Assert.True(Ui.Until(() => sections[2].Left > sections[0].Right));
        Assert.Equal(sections[0].Top, sections[2].Top);
        form.Width = 700;
        Assert.True(Ui.Until(() => sections[2].Top > sections[1].Bottom));
        Assert.All(sections, section => Assert.True(section.Right <= surface.ClientSize.Width));
        form.Close();
        ManagerLanguage.Save(manager::LanlaRia.HQPlayerBridge.Installer.UiLanguage.De);
    });
}
