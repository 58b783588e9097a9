/*
 * Exercises LicenseService against a fresh test database, which TestDb also hands to the service
 * as its context factory, with the licence file looked up in the database folder.
 */
using Calvonix.Desktop.Services;

namespace Calvonix.Tests;

public sealed class LicenseServiceTests : IDisposable
{
    private readonly TestDb _db = new();
    private readonly LicenseService _license;

    public LicenseServiceTests() => _license = new LicenseService(_db);

    public void Dispose() => _db.Dispose();

    private string LicenseFile => Path.Combine(_db.Dir, "license.calvonix");

    [Fact]
    public void FreshDatabase_IsInTrialForTheTrialDays()
    {
        var status = _license.Refresh();

        Assert.True(status.IsValid);
        Assert.True(status.IsInTrial);
        var installed = _db.Read(db => db.AppMeta.Single().InstalledAt);
        Assert.Equal(installed.AddDays(LicenseConstants.TrialDays), status.TrialEnds);
        // DaysLeft counts whole calendar days from today to the trial's last date.
        Assert.Equal((installed.Date.AddDays(LicenseConstants.TrialDays) - DateTime.Today).Days, status.DaysLeft);
    }

    [Fact]
    public void TrialOver_WithoutLicence_IsNotValid()
    {
        // Moving the install time back by TrialDays plus one day puts the trial end a day in the
        // past.
        _db.Write(db => db.AppMeta.Single().InstalledAt = DateTime.Now.AddDays(-LicenseConstants.TrialDays - 1));

        var status = _license.Refresh();

        Assert.False(status.IsValid);
        Assert.False(status.IsInTrial);
        Assert.Contains("试用期", status.Message);
    }

    [Fact]
    public void BadText_IsNotSaved_AndASavedBadLicenceDoesNotPass()
    {
        _db.Write(db => db.AppMeta.Single().InstalledAt = DateTime.Now.AddDays(-LicenseConstants.TrialDays - 1));

        var status = _license.ImportFromText("e30=.AAAA");

        Assert.False(status.IsValid);
        Assert.False(File.Exists(LicenseFile));
        // Writing the file directly bypasses the import check, and with the trial over Refresh
        // returns the validator's signature message instead of the trial-ended one.
        File.WriteAllText(LicenseFile, "e30=.AAAA");
        var refreshed = _license.Refresh();
        Assert.False(refreshed.IsValid);
        Assert.Contains("签名", refreshed.Message);
    }
}
