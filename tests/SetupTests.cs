/*
 * Unit tests of Setup and SetupWindow that each build a Setup over a new temporary folder name.
 * They set FreeGb by hand instead of reading the disk, then check the edition choice, the space
 * each edition needs, the window's Install button, and the refusals Install makes before writing
 * anything.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class SetupTests
{
    private const string Site = "https://vendor-site.example";

    /// <summary>
    /// Only a path is made and the folder is not created, so a test can check whether Setup creates
    /// it; the "N" format gives a GUID without dashes.
    /// </summary>
    internal static string NewFolder()
    {
        return Path.Combine(Path.GetTempPath(), "aw-test-" + Guid.NewGuid().ToString("N"));
    }

    [Fact]
    public void WindowEnablesInstallOnlyForAnEditionThatFits()
    {
        Setup setup = new Setup(NewFolder(), Site, "Full");
        // Free space exactly equal to Lite's need, so Lite fits while Full, which needs more on an
        // empty folder, does not.
        setup.FreeGb = setup.NeedGb("Lite");
        using (SetupWindow window = new SetupWindow(setup, false))
        {
            Button install = window.Controls.OfType<Button>().Single(b => b.Text == "Install");
            Assert.False(install.Enabled);
            Assert.Contains(window.Controls.OfType<Label>(), l => l.Text == "Not enough free disk space");

            window.Controls.OfType<RadioButton>().Single(r => r.Text.StartsWith("Lite")).Checked = true;
            Assert.True(install.Enabled);
        }
    }

    [Fact]
    public void EditionIsAsAskedElseAsInstalledElseFull()
    {
        string folder = NewFolder();
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "edition.txt"), "Lite");
        Assert.Equal("Full", new Setup(folder, Site, "Full").Edition);
        Assert.Equal("Lite", new Setup(folder, Site, "").Edition);

        // The edition file is matched by case, so "lite" is not taken as Lite; an unknown asked
        // edition such as "Medium" also falls back to Full.
        File.WriteAllText(Path.Combine(folder, "edition.txt"), "lite");
        Assert.Equal("Full", new Setup(folder, Site, "").Edition);
        Assert.Equal("Full", new Setup(folder, Site, "Medium").Edition);
    }

    [Fact]
    public void NeedGbCountsOnlyWhatIsMissing()
    {
        string folder = NewFolder();
        Setup setup = new Setup(folder, Site, "Full");
        int full = setup.NeedGb("Full");
        Assert.True(setup.NeedGb("Lite") < full);

        Directory.CreateDirectory(Path.Combine(folder, @"models\lu"));
        // An empty file at this path is enough for the test to expect this model to count as
        // already present.
        File.WriteAllText(Path.Combine(folder, @"models\lu\lu-base-q4_0.gguf"), "");
        Assert.True(setup.NeedGb("Full") < full);
    }

    [Fact]
    public void InstallRefusesWithoutSpaceBeforeCreatingTheFolder()
    {
        string folder = NewFolder();
        Setup setup = new Setup(folder, Site, "Lite");
        // One gigabyte short of the need, and the refusal must come before the install folder
        // exists.
        setup.FreeGb = setup.NeedGb("Lite") - 1;
        Exception refused = Assert.Throws<Exception>(() => setup.Install());
        Assert.Contains("free disk space", refused.Message);
        Assert.False(Directory.Exists(folder));
    }

    [Fact]
    public void StopBeforeInstallCancelsIt()
    {
        Setup setup = new Setup(NewFolder(), Site, "Lite");
        // Ample space, so the cancel raised by the earlier Stop is what Install throws, not the
        // space refusal.
        setup.FreeGb = 1000;
        setup.Stop();
        Assert.Throws<OperationCanceledException>(() => setup.Install());
    }
}
