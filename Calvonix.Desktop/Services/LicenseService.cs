/*
 * Refresh tries the saved licence file first and falls back to the trial window only when that
 * fails; imports store accepted text under the same path, so the next Refresh reads it.
 */
using System.IO;
using Microsoft.EntityFrameworkCore;
using Calvonix.Core.Licensing;
using Calvonix.Data;

namespace Calvonix.Desktop.Services;

/// <summary>
/// 授权：数据库旁的 license.calvonix 用公钥验证；没有有效授权时，自 AppMeta.InstalledAt 起试用
/// LicenseConstants.TrialDays 天。
/// </summary>
public class LicenseService
{
    private const string LicenseFileName = "license.calvonix";

    private readonly IDbContextFactory<CalvonixDbContext> _dbf;
    public LicenseService(IDbContextFactory<CalvonixDbContext> dbf) => _dbf = dbf;

    public LicenseStatus Refresh()
    {
        using var db = _dbf.CreateDbContext();
        var path = LicensePath(db);
        var saved = File.Exists(path)
            ? LicenseValidator.Validate(File.ReadAllText(path), LicenseConstants.PublicKeyPem)
            : null;
        // A valid saved licence wins outright, even while the trial is still running.
        if (saved is { IsValid: true }) return saved;

        // AddDays keeps the install time of day, so an install at 10:00 ends its trial at 10:00
        // TrialDays days later; First throws when AppMeta has no rows.
        var trialEnds = db.AppMeta.OrderBy(m => m.Id).First().InstalledAt.AddDays(LicenseConstants.TrialDays);
        if (DateTime.Now < trialEnds)
            return new LicenseStatus { IsValid = true, IsInTrial = true, TrialEnds = trialEnds, Message = $"试用中，试用期至 {trialEnds:yyyy-MM-dd}。" };
        // After the trial a saved licence that failed keeps its own message (expired, tampered).
        return saved ?? new LicenseStatus { TrialEnds = trialEnds, Message = $"试用期已于 {trialEnds:yyyy-MM-dd} 结束。" };
    }

    /// <summary>验证授权文本；有效或仅过期时保存，以便到期信息可显示。</summary>
    public LicenseStatus ImportFromText(string text)
    {
        var status = LicenseValidator.Validate(text, LicenseConstants.PublicKeyPem);
        // Text that is neither valid nor expired is not written, so an earlier file stays in
        // place.
        if (status.IsValid || status.IsExpired)
        {
            using var db = _dbf.CreateDbContext();
            File.WriteAllText(LicensePath(db), text.Trim());
        }
        return status;
    }

    public LicenseStatus ImportFromFile(string path) => ImportFromText(File.ReadAllText(path));

    private static string LicensePath(CalvonixDbContext db)
    {
        // Relative data sources are resolved against the current directory before the folder is
        // taken.
        var dbFile = db.Database.GetDbConnection().DataSource;
        return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dbFile)) ?? "", LicenseFileName);
    }
}
