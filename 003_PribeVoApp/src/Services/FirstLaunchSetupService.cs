using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using PribeVo.App.Services.Pdf;
using PribeVo.Core.Models;
using PribeVo.Core.Security;
using PribeVo.Core.Services;
using PribeVo.Data;

namespace PribeVo.App.Services;

/// <summary>
/// The school details the first-launch wizard collects, in the order the wizard passes them.
/// LocationLine is "commune, wilaya".
/// </summary>
public sealed record FirstLaunchSchoolInfoInput(
    string SchoolName,
    string NameAr,
    string SubTitle,
    string SubTitleAr,
    string AddressLine1,
    string LocationLine,
    string AddressAr,
    string Phone,
    string Mobile,
    string Email,
    string AgreementNumber,
    string TaxNumber,
    string Rib);

/// <summary>
/// First-launch setup, run at start-up before initialization is sealed: it tells whether the
/// database has no account yet, and writes the school identity (school-info.json beside the
/// database), the first administrator (through the initialization context) and the chosen
/// language.
/// </summary>
public sealed class FirstLaunchSetupService
{
    private readonly IAppDbContextFactory _dbContextFactory;
    private readonly ILanguageService _language;

    public FirstLaunchSetupService(IAppDbContextFactory dbContextFactory, ILanguageService language)
    {
        _dbContextFactory = dbContextFactory;
        _language = language;
    }

    /// <summary>
    /// True while no account exists, so nobody could sign in.
    /// </summary>
    public async Task<bool> IsRequiredAsync()
    {
        await using var db = _dbContextFactory.CreateInitializationDbContext();
        return !await db.Users.AnyAsync();
    }

    /// <summary>
    /// Throws InvalidOperationException when the user name is taken, and ArgumentException when
    /// the password fails the password policy; nothing is written in either case.
    /// </summary>
    public async Task CompleteAsync(
        FirstLaunchSchoolInfoInput school,
        string adminDisplayName,
        string adminUserName,
        string adminPassword,
        string culture)
    {
        var userName = adminUserName.Trim();
        if (!PasswordPolicy.IsAcceptable(adminPassword))
        {
            throw new ArgumentException("The password does not meet the password policy.", nameof(adminPassword));
        }

        await using var db = _dbContextFactory.CreateInitializationDbContext();
        if (await db.Users.AnyAsync(user => user.UserName == userName))
        {
            throw new InvalidOperationException("This user name already exists.");
        }

        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PribeVo", "school-info.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(new SchoolInfo
        {
            Name = school.SchoolName.Trim(),
            NameAr = school.NameAr.Trim(),
            SubTitle = school.SubTitle.Trim(),
            SubTitleAr = school.SubTitleAr.Trim(),
            AddressLine1 = school.AddressLine1.Trim(),
            AddressLine2 = school.LocationLine.Trim(),
            AddressAr = school.AddressAr.Trim(),
            Phone = school.Phone.Trim(),
            Mobile = school.Mobile.Trim(),
            Email = school.Email.Trim(),
            AgreementNumber = school.AgreementNumber.Trim(),
            TaxNumber = school.TaxNumber.Trim(),
            Rib = school.Rib.Trim(),
            Director = adminDisplayName.Trim()
        }, new JsonSerializerOptions { WriteIndented = true }));

        db.Users.Add(new User
        {
            UserName = userName,
            FullName = adminDisplayName.Trim(),
            PasswordHash = BCrypt.Net.BCrypt.HashPassword(adminPassword),
            Role = Role.Admin
        });
        await db.SaveChangesAsync();
        _language.SwitchTo(culture);
    }
}
