using System.IO.Compression;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ZendaVo.Application.DTOs.Auth;
using ZendaVo.Application.DTOs.Devices;
using ZendaVo.Application.DTOs.Generation;
using ZendaVo.Application.DTOs.Settings;
using ZendaVo.Application.DTOs.Templates;
using ZendaVo.Application.Services;
using ZendaVo.Core.Entities;
using ZendaVo.Core.Exceptions;
using ZendaVo.Infrastructure.Data;
using Xunit;

namespace ZendaVo.Tests;

public class InfrastructureTests
{
    [Fact]
    public async Task SignIn_AcceptsSeededAdmin_RejectsWrongPasswordAndDisabledUser()
    {
        using var host = new TestHost();
        var auth = host.Get<IAuthenticationService>();

        var ok = await auth.AuthenticateAsync(new LoginRequest("admin", "Admin1234!"));
        Assert.True(ok.Success);
        Assert.Equal(1, ok.User!.Id);
        Assert.Equal("Invalid credentials", (await auth.AuthenticateAsync(new LoginRequest("admin", "nope"))).ErrorMessage);

        var db = host.Get<AppDbContext>();
        (await db.Users.SingleAsync()).IsActive = false;
        await db.SaveChangesAsync();
        Assert.Equal("User is disabled", (await auth.AuthenticateAsync(new LoginRequest("admin", "Admin1234!"))).ErrorMessage);
    }

    [Fact]
    public async Task Seeder_SeedsEightTemplatesOnce_AndMigrateRunsAgainOnExistingDatabase()
    {
        using var host = new TestHost();
        await host.Get<DefaultTemplateSeeder>().SeedAsync();
        await host.Get<DefaultTemplateSeeder>().SeedAsync();
        host.Get<AppDbContext>().Database.Migrate();

        var templates = (await host.Get<ITemplateService>().GetAllActiveAsync()).ToList();
        Assert.Equal(8, templates.Count);
        Assert.All(templates, t => Assert.Equal(10, t.Sections.Count()));
    }

    [Fact]
    public async Task Templates_CreateUpdateDuplicate_DeleteRefusedWithJobs_ExportImport()
    {
        using var host = new TestHost();
        var svc = host.Get<ITemplateService>();
        var created = await svc.CreateAsync(new CreateTemplateRequest("Base", "d"));
        var section = new SectionRequest(Core.Enums.SectionType.System, "rtc", null, 0, true,
            [new ParameterRequest("system.rtc.ntp_server", "ntp_server", "NTP", Core.Enums.ParameterType.String, true, false, "pool.ntp.org", null, null, null, null, null, 0)]);
        var updated = await svc.UpdateAsync(created.Id, new UpdateTemplateRequest("Base", "d2", [section]));
        Assert.Equal(2, updated.Version);

        var copy = await svc.DuplicateAsync(created.Id, "Base (copy)");
        Assert.Single(copy.Sections.Single().Parameters);
        await Assert.ThrowsAsync<DomainException>(() => svc.DuplicateAsync(created.Id, "Base (copy)"));

        var device = await host.Get<IDeviceService>().CreateAsync(new CreateDeviceRequest("M1", "", 1, "", ""));
        host.Get<AppDbContext>().ConfigurationJobs.Add(new ConfigurationJob { DeviceId = device.Id, TemplateId = created.Id });
        await host.Get<AppDbContext>().SaveChangesAsync();
        await Assert.ThrowsAsync<DomainException>(() => svc.DeleteAsync(created.Id));
        await svc.DeleteAsync(copy.Id);

        var file = Path.Combine(host.Dir, "Imported.json");
        await svc.ExportToJsonAsync(created.Id, file);
        var imported = await svc.ImportFromJsonAsync(file);
        Assert.Equal("Imported", imported.TemplateName);
        Assert.Equal("pool.ntp.org", imported.Sections.Single().Parameters.Single().DefaultValue);
    }

    [Fact]
    public async Task CsvImport_SavesValidRows_AndReportsRowErrors()
    {
        using var host = new TestHost();
        var csv = Path.Combine(host.Dir, "d.csv");
        await File.WriteAllTextAsync(csv, "Name,Description,Number,Location,PortLabel\nA,,1,,\n,,2,,\nB,,x,,\nC,,1,,\nD,,4,,\n");
        var result = await host.Get<IDeviceService>().ImportFromCsvAsync(csv);

        Assert.Equal((5, 2, 3), (result.TotalRows, result.Imported, result.Errors));
        Assert.StartsWith("Row 2: Name is required", result.ErrorMessages[0]);
        Assert.Contains("Duplicate Number", result.ErrorMessages[2]);
        Assert.Equal(2, (await host.Get<IDeviceService>().GetAllAsync()).Count());
    }

    [Fact]
    public async Task Generation_WritesConfAndZipIntoRunFolder_AndRecordsJob()
    {
        using var host = new TestHost();
        await host.Get<DefaultTemplateSeeder>().SeedAsync();
        var template = (await host.Get<ITemplateService>().GetAllActiveAsync()).First();
        var device = await host.Get<IDeviceService>().CreateAsync(new CreateDeviceRequest("Meter 1", "", 7, "", ""));

        var results = (await host.Get<IConfigGenerationService>().GenerateForDevicesAsync(new GenerationRequest
        {
            TemplateId = template.Id,
            Devices = [device],
            SharedParameters = new() { ["system.icmp.server"] = "1.1.1.1" },
            DeviceOverrides = new() { [device.Id] = new() { ["system.rtc.ntp_port"] = "0" } },
            ExportPath = host.Dir,
        })).ToList();

        var result = Assert.Single(results);
        Assert.False(result.Success);
        Assert.Contains(result.Validation!.Issues, i => i.RuleId == "R3.1");
        var runFolder = Assert.Single(Directory.GetDirectories(host.Dir, "conf_*"));
        var conf = await File.ReadAllTextAsync(Path.Combine(runFolder, "Meter_1", "conf.json"));
        Assert.Contains("\"server\":\"1.1.1.1\"", conf);
        using (var zip = System.IO.Compression.ZipFile.OpenRead(Path.Combine(runFolder, "Meter_1", "Meter 1_conf_only.zip")))
            Assert.Equal("conf.json", zip.Entries.Single().Name);
        Assert.Equal(device.Id, (await host.Get<AppDbContext>().ConfigurationJobs.SingleAsync()).DeviceId);
    }

    [Theory]
    [InlineData("""{"system":{"rtc":{"ntp_server":"pool.ntp.org"},"icmp":{"server":"8.8.8.8"}}}""", true, "")]
    [InlineData("""{"system":{"icmp":{"server":"8.8.8.8"}}}""", false, "R1.1")]
    [InlineData("""{"system":{"rtc":{"ntp_server":"bad host!"},"icmp":{"server":"8.8.8.8"}}}""", false, "R1.1")]
    [InlineData("""{"system":{"rtc":{"ntp_server":"a"},"icmp":{"server":"b"}},"connectivity":{"vpn":{"enable_vpn":true}}}""", false, "R6.1")]
    [InlineData("""{"system":{"rtc":{"ntp_server":"a"},"icmp":{"server":"b"}},"connectivity":{"bridge":{"uart":{"parity":1}}}}""", false, "R4.2")]
    [InlineData("""{"system":{"rtc":{"ntp_server":"a","ntp_port":0},"icmp":{"server":"b"}}}""", false, "R3.1")]
    [InlineData("""{"system":{"rtc":{"ntp_server":"a"},"icmp":{"server":"b"}},"connectivity":{"LTE":{"apn_context":{"apn":"%LONG%"}}}}""", true, "R2")]
    [InlineData("not json", false, "R5.1")]
    public void Validation_RulesDecideIsValid(string json, bool valid, string rule)
    {
        using var host = new TestHost();
        var result = host.Get<IValidationService>().ValidateJson(json.Replace("%LONG%", new string('x', 300)));
        Assert.Equal(valid, result.IsValid);
        if (rule != "") Assert.Contains(result.Issues, i => i.RuleId == rule);
    }

    [Fact]
    public async Task Backup_ThenPasswordOpensDeliveredZip_AndConfJsonExports()
    {
        using var host = new TestHost();
        await host.Get<ISettingsService>().SetAsync("exportPath", Path.Combine(host.Dir, "out"));
        await host.Get<AppDbContext>().SaveChangesAsync();
        var device = await host.Get<IDeviceService>().CreateAsync(new CreateDeviceRequest("Bk" + Guid.NewGuid().ToString("N")[..6], "", 1, "", ""));
        var cert = Path.Combine(host.Dir, "ca.pem");
        await File.WriteAllTextAsync(cert, "CERT");
        var backup = host.Get<IBackupService>();

        await backup.CreateInternalBackupAsync(device.Id, "{\"a\":1}", null!, null!, cert, null!, null!);
        var summary = (await backup.GetAllBackupSummariesAsync()).Single();
        Assert.True(summary.HasBackup && summary.BackupIncludesCerts);
        Assert.Equal(["ca.pem"], (await backup.GetBackupDetailsAsync(device.Id)).CertFileNames);

        var password = await backup.GetZipPasswordAsync(device.Id);
        var zipPath = await backup.DeliverToExportFolderAsync(device.Id);
        using (var zip = new ICSharpCode.SharpZipLib.Zip.ZipFile(zipPath) { Password = password })
        using (var reader = new StreamReader(zip.GetInputStream(zip.GetEntry("conf.json"))))
            Assert.Equal("{\"a\":1}", reader.ReadToEnd());
        Assert.Equal("{\"a\":1}", await File.ReadAllTextAsync(await backup.ExportRawConfJsonAsync(device.Id)));
    }

    [Fact]
    public async Task Settings_SavedAndReadBack()
    {
        using var host = new TestHost();
        var settings = host.Get<ISettingsService>();
        await settings.SaveAsync(new AppSettingsDto("Dark", "en", "/tmp/x", "Debug", "salt"));
        Assert.Equal(new AppSettingsDto("Dark", "en", "/tmp/x", "Debug", "salt"), await settings.GetAllAsync());
    }
}
