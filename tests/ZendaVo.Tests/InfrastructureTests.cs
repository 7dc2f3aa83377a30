/*
 * Integration tests over the real services. They cover the --reset-admin command line, repeated
 * template seeding and migration, template create, update, duplicate, delete and export/import,
 * configuration generation with its files and job record, and the validation rules. Every test
 * except the reset-admin one uses a TestHost. That test works in the user's real application data
 * folder and deletes app.db afterwards.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ZendaVo.Application.DTOs.Auth;
using ZendaVo.Application.DTOs.Devices;
using ZendaVo.Application.DTOs.Generation;
using ZendaVo.Application.DTOs.Templates;
using ZendaVo.Application.Services;
using ZendaVo.Core.Entities;
using ZendaVo.Core.Exceptions;
using ZendaVo.Infrastructure.Data;
using ZendaVo.Presentation.Avalonia;
using Xunit;

namespace ZendaVo.Tests;

public class InfrastructureTests
{
    [Fact]
    public async Task ResetAdmin_FailsWithoutDatabase_ThenRestoresAdminOfExistingOne()
    {
        // This is the real per-user folder, not a TestHost directory.
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZendaVo");
        // Exit code 1 is expected, which needs app.db to be absent from that folder at the start.
        Assert.Equal(1, Program.Main(["--reset-admin"]));

        var services = new ServiceCollection();
        // Services are pointed at the same folder so they use the same database that Main opens.
        App.ConfigureServices(services, Directory.CreateDirectory(dir).FullName);
        using var provider = services.BuildServiceProvider();
        using (var scope = provider.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            // SingleAsync then requires exactly one user once migration has run.
            db.Database.Migrate();
            var admin = await db.Users.SingleAsync();
            (admin.Username, admin.PasswordHash) = ("jefe", BCrypt.Net.BCrypt.HashPassword("otra"));
            // Renaming the user and changing the password gives the reset something to restore.
            await db.SaveChangesAsync();
        }
        // On success Main returns 0, and the stock admin credentials then authenticate.
        Assert.Equal(0, Program.Main(["--reset-admin"]));
        using (var scope = provider.CreateScope())
            Assert.True((await scope.ServiceProvider.GetRequiredService<IAuthenticationService>()
                .AuthenticateAsync(new LoginRequest("admin", "Admin1234!"))).Success);
        File.Delete(Path.Combine(dir, "app.db"));
    }

    [Fact]
    public async Task Seeder_SeedsEightTemplatesOnce_AndMigrateRunsAgainOnExistingDatabase()
    {
        using var host = new TestHost();
        await host.Get<DefaultTemplateSeeder>().SeedAsync();
        // The second seed must add nothing, and Migrate must not fail on a database that is
        // already migrated.
        await host.Get<DefaultTemplateSeeder>().SeedAsync();
        host.Get<AppDbContext>().Database.Migrate();

        var templates = (await host.Get<ITemplateService>().GetAllActiveAsync()).ToList();
        Assert.Equal(8, templates.Count);
        // Each seeded template has ten sections.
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
        // A single update moves the template from version 1 to 2.
        Assert.Equal(2, updated.Version);

        var copy = await svc.DuplicateAsync(created.Id, "Base (copy)");
        Assert.Single(copy.Sections.Single().Parameters);
        // Reusing a name already taken by a duplicate is refused.
        await Assert.ThrowsAsync<DomainException>(() => svc.DuplicateAsync(created.Id, "Base (copy)"));

        var device = await host.Get<IDeviceService>().CreateAsync(new CreateDeviceRequest("M1", "", 1, "", ""));
        host.Get<AppDbContext>().ConfigurationJobs.Add(new ConfigurationJob { DeviceId = device.Id, TemplateId = created.Id });
        await host.Get<AppDbContext>().SaveChangesAsync();
        // A configuration job that references the template blocks deleting it. The copy has no
        // jobs and is deleted.
        await Assert.ThrowsAsync<DomainException>(() => svc.DeleteAsync(created.Id));
        await svc.DeleteAsync(copy.Id);

        var file = Path.Combine(host.Dir, "Imported.json");
        await svc.ExportToJsonAsync(created.Id, file);
        var imported = await svc.ImportFromJsonAsync(file);
        // The asserted name "Imported" matches the file name, not the exported template's name
        // "Base".
        Assert.Equal("Imported", imported.TemplateName);
        Assert.Equal("pool.ntp.org", imported.Sections.Single().Parameters.Single().DefaultValue);
    }

    [Fact]
    public async Task Generation_WritesConfAndZipIntoRunFolder_AndRecordsJob()
    {
        using var host = new TestHost();
        await host.Get<DefaultTemplateSeeder>().SeedAsync();
        var template = (await host.Get<ITemplateService>().GetAllActiveAsync()).First();
        var device = await host.Get<IDeviceService>().CreateAsync(new CreateDeviceRequest("Meter 1", "", 7, "", ""));

        // The shared value fills system.icmp.server, and the device override sets ntp_port to "0".
        var results = (await host.Get<IConfigGenerationService>().GenerateForDevicesAsync(new GenerationRequest
        {
            TemplateId = template.Id,
            Devices = [device],
            SharedParameters = new() { ["system.icmp.server"] = "1.1.1.1" },
            DeviceOverrides = new() { [device.Id] = new() { ["system.rtc.ntp_port"] = "0" } },
            ExportPath = host.Dir,
        })).ToList();

        var result = Assert.Single(results);
        // Port 0 raises R3.1, so generation fails, yet the files below are still written.
        Assert.False(result.Success);
        Assert.Contains(result.Validation!.Issues, i => i.RuleId == "R3.1");
        // One conf_* folder per run. The device folder uses "Meter_1" while the zip file name
        // keeps the space.
        var runFolder = Assert.Single(Directory.GetDirectories(host.Dir, "conf_*"));
        var conf = await File.ReadAllTextAsync(Path.Combine(runFolder, "Meter_1", "conf.json"));
        Assert.Contains("\"server\":\"1.1.1.1\"", conf);
        using (var zip = System.IO.Compression.ZipFile.OpenRead(Path.Combine(runFolder, "Meter_1", "Meter 1_conf_only.zip")))
            Assert.Equal("conf.json", zip.Entries.Single().Name);
        // A job is recorded even for a failed generation, and an update with -1 in the field
        // created as 7 is then refused.
        Assert.Equal(device.Id, (await host.Get<AppDbContext>().ConfigurationJobs.SingleAsync()).DeviceId);
        await Assert.ThrowsAsync<DomainException>(() => host.Get<IDeviceService>().UpdateAsync(device.Id, new UpdateDeviceRequest("Meter 1", "", -1, "", "")));

        // One device generated again into the same folder; a Double keeps its fraction.
        var templates = host.Get<ITemplateService>();
        var drift = await templates.CreateAsync(new CreateTemplateRequest("Drift", ""));
        await templates.UpdateAsync(drift.Id, new UpdateTemplateRequest("Drift", "", [new SectionRequest(Core.Enums.SectionType.System, "rtc", null, 0, true,
            [new ParameterRequest("system.rtc.drift", "drift", "Drift", Core.Enums.ParameterType.Double, false, false, "2.5", null, null, null, null, null, 0)])]));
        // Generating twice into the same folder must succeed, and 2.5 must keep its fraction.
        await host.Get<IConfigGenerationService>().GenerateForDeviceAsync(drift.Id, device, [], host.Dir);
        var again = await host.Get<IConfigGenerationService>().GenerateForDeviceAsync(drift.Id, device, [], host.Dir);
        Assert.Contains("\"drift\":2.5", again.JsonContent);
    }

    /// <summary>
    /// Cases, in order: valid, missing rtc gives R1.1, bad host gives R1.1, enabled VPN gives R6.1,
    /// parity 1 gives R4.2, port 0 gives R3.1, a 300-character apn raises R2 yet stays valid, and
    /// non-JSON gives R5.1.
    /// </summary>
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
        // %LONG% becomes 300 x's before validation.
        var result = host.Get<IValidationService>().ValidateJson(json.Replace("%LONG%", new string('x', 300)));
        Assert.Equal(valid, result.IsValid);
        // An empty rule means only IsValid is checked.
        if (rule != "") Assert.Contains(result.Issues, i => i.RuleId == rule);
    }
}
