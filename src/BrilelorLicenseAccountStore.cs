using System.Text.Json;

namespace Brilelor.Windows.Infrastructure;

public sealed class BrilelorLicenseAccountStore
{
    private readonly BrilelorDataPaths dataPaths;
    private readonly object sync = new();

    public BrilelorLicenseAccountStore(BrilelorDataPaths dataPaths)
    {
        this.dataPaths = dataPaths;
    }

    public const string FileName = "license-accounts.json";

    // The licence e-mail of each company, as a JSON object keyed by company id.
    private string FilePath => Path.Combine(dataPaths.Data, FileName);

    public string? GetCompanyEmail(string companyId)
    {
        lock (sync)
            return Read().GetValueOrDefault(companyId);
    }

    public void SaveCompanyEmail(string companyId, string email) =>
        Change(emails => emails[companyId] = email);

    public void DeleteCompanyEmail(string companyId) =>
        Change(emails => emails.Remove(companyId));

    // initialOnly keeps an address the company already has.
    public void EnsureCompanyEmail(string companyId, string email, bool initialOnly) =>
        Change(emails =>
        {
            if (!initialOnly || !emails.ContainsKey(companyId))
                emails[companyId] = email;
        });

    private Dictionary<string, string> Read() =>
        File.Exists(FilePath)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? []
            : [];

    private void Change(Action<Dictionary<string, string>> change)
    {
        lock (sync)
        {
            var emails = Read();
            change(emails);
            var tempPath = FilePath + ".tmp";
            File.WriteAllText(tempPath, JsonSerializer.Serialize(emails));
            File.Move(tempPath, FilePath, overwrite: true);
        }
    }
}
