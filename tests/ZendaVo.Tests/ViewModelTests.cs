/*
 * Drives the screens' view models over the real services as TestHost builds them. Each test owns
 * its own host, with a freshly migrated database in a unique folder, and disposes it through
 * `using`. SignedInAsync seeds the default templates and sets an admin as current user without a
 * login, for screens that need both. Until polls for results that commands produce in the
 * background. The provisioning tests start a write without awaiting it, answer or refuse the PIN
 * prompt, then await the write and inspect the device folder under TestHost.Root and the stored
 * backups.
 */
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.EntityFrameworkCore;
using ZendaVo.Application.DTOs.Auth;
using ZendaVo.Application.DTOs.Devices;
using ZendaVo.Application.DTOs.Templates;
using ZendaVo.Application.Services;
using ZendaVo.Core.Enums;
using ZendaVo.Core.Services;
using ZendaVo.Infrastructure.Data;
using ZendaVo.Infrastructure.Services;
using ZendaVo.Presentation.Avalonia.ViewModels;
using Xunit;

namespace ZendaVo.Tests;

/// <summary>The screens' view models over the real services, joined as the app joins them.</summary>
public class ViewModelTests
{
    /// <summary>
    /// Returns a host with default templates seeded and user 1 set as an admin; the caller owns the
    /// host and must dispose it.
    /// </summary>
    private static async Task<TestHost> SignedInAsync()
    {
        var host = new TestHost();
        // The wizard test picks vm.Templates.First(), so at least one template must exist before
        // the wizard loads.
        await host.Get<DefaultTemplateSeeder>().SeedAsync();
        // Sets the user directly instead of going through LoginViewModel, so these tests don't
        // depend on the stored password.
        host.Get<CurrentUserService>().SetCurrentUser(new UserDto(1, "admin", "", UserRole.Admin));
        return host;
    }

    private static async Task Until(Func<bool> condition)
    {
        // Checks up to 200 times, 50 ms apart, for about 10 seconds in all.
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
        // The final assert makes a condition that never holds fail the test instead of letting it
        // pass or hang.
        Assert.True(condition());
    }

    [Fact]
    public async Task Login_WrongPasswordAndDisabledUserShowMessages_RightOneSignsIn()
    {
        using var host = new TestHost();
        var vm = host.Get<LoginViewModel>();
        UserDto? signedIn = null;
        vm.LoginSucceeded += (_, u) => signedIn = u;

        vm.Username = "admin";
        vm.Password = "bad";
        await vm.LoginCommand.ExecuteAsync(null);
        // A wrong password leaves LoginSucceeded unraised and sets the message instead.
        Assert.Equal("Invalid credentials", vm.ErrorMessage);

        vm.Password = "Admin1234!";
        await vm.LoginCommand.ExecuteAsync(null);
        // The migrated database already holds an admin with this password, and its Id is 1.
        Assert.Equal(1, signedIn!.Id);
        // A successful login clears the password field, which is why the later attempt sets it
        // again.
        Assert.Empty(vm.Password);

        var db = host.Get<AppDbContext>();
        (await db.Users.SingleAsync()).IsActive = false;
        await db.SaveChangesAsync();
        vm.Password = "Admin1234!";
        await vm.LoginCommand.ExecuteAsync(null);
        Assert.Equal("User is disabled", vm.ErrorMessage);

        // Dropping the database makes the next login fail inside the data layer; the test expects
        // that error's text to reach ErrorMessage rather than escape as an exception.
        await db.Database.EnsureDeletedAsync();
        await vm.LoginCommand.ExecuteAsync(null);
        Assert.Contains("no such table", vm.ErrorMessage);
    }

    [Fact]
    public async Task Navigation_LeavingDirtyEditorAsksFirst()
    {
        using var host = await SignedInAsync();
        var main = host.Get<MainWindowViewModel>();
        main.NavigateToTemplatesCommand.Execute(null);
        var list = Assert.IsType<TemplateListViewModel>(main.CurrentPage);
        list.NewCommand.Execute(null);
        var editor = Assert.IsType<TemplateEditorViewModel>(main.CurrentPage);

        // Changing the name marks the editor dirty, which is what makes the later navigation ask
        // first.
        editor.TemplateName = "Draft";
        main.NavigateToSettingsCommand.Execute(null);
        // The request is held and the page stays unchanged until the dialog is answered.
        Assert.True(main.IsLeaveEditorDialogVisible);
        Assert.Same(editor, main.CurrentPage);

        // Confirming carries out the held navigation to Settings.
        main.ConfirmLeaveEditorCommand.Execute(null);
        Assert.IsType<SettingsViewModel>(main.CurrentPage);
        main.NavigateToRecoveryCommand.Execute(null);
        // The recovery page reports both flags, so it counts as one of the tools pages.
        Assert.True(main.IsRecoveryPage && main.IsToolsPage);
    }

    [Fact]
    public async Task TemplateEditor_SavesNewThenRaisesVersion_AndRefusesInvalidNumber()
    {
        using var host = await SignedInAsync();
        var editor = host.Get<TemplateEditorViewModel>();
        TemplateDto? saved = null;
        editor.Saved += (_, t) => saved = t;

        editor.LoadNew();
        editor.TemplateName = "Nueva";
        await editor.SaveCommand.ExecuteAsync(null);
        // A new template starts with the default layout of 11 sections, and its first save is
        // version 1.
        Assert.Equal(11, saved!.Sections.Count());
        Assert.Equal(1, saved.Version);

        await editor.LoadExistingAsync(saved.Id);
        var port = editor.Sections.SelectMany(s => s.Parameters).Single(p => p.JsonPath == "system.rtc.ntp_port");
        // ntp_port is numeric, so "abc" must be refused before saving.
        port.DefaultValue = "abc";
        // Resets the captured value so the next assert proves Saved was not raised again.
        saved = null;
        await editor.SaveCommand.ExecuteAsync(null);
        Assert.Null(saved);
        // The error text quotes the rejected value.
        Assert.Contains("valor 'abc'", editor.ErrorMessage);

        port.DefaultValue = "124";
        await editor.SaveCommand.ExecuteAsync(null);
        // Saving an existing template raises its version from 1 to 2 rather than overwriting
        // version 1.
        Assert.Equal(2, saved!.Version);
        // Reads the template back through the service to show the value was stored, not only held
        // by the editor.
        Assert.Equal("124", (await host.Get<ITemplateService>().GetByIdAsync(saved.Id))
            .Sections.SelectMany(s => s.Parameters).Single(p => p.JsonPath == "system.rtc.ntp_port").DefaultValue);

        // 2.5 is a valid Float and is below the maximum of 3.
        Assert.True(new ParameterViewModel { ParameterType = ParameterType.Float, MaxValue = "3", DefaultValue = "2.5" }.IsValueValid);
        var apn = new ParameterViewModel { EnumOptions = [new("Custom APN", ""), new("Claro", "internet.comcel.com.co")], IsCustomApn = true, DefaultValue = "mi.apn" };
        // With IsCustomApn set, syncing keeps the typed APN instead of replacing it with one of
        // the listed options.
        apn.SyncEnumFromDefault();
        Assert.Equal("mi.apn", apn.DefaultValue);
    }

    [Fact]
    public async Task Wizard_GeneratesSharedAndPerDeviceValues()
    {
        using var host = await SignedInAsync();
        var vm = host.Get<GenerationWizardViewModel>();
        await vm.LoadAsync();
        vm.SelectedTemplate = vm.Templates.First();
        // Step 1 to 2: the chosen template fixes which parameters the later steps show.
        vm.NextStepCommand.Execute(null);
        foreach (var (name, number) in new[] { ("Uno", "1"), ("Dos", "2") })
        {
            vm.FormName = name;
            vm.FormNumber = number;
            await vm.AddDeviceCommand.ExecuteAsync(null);
        }
        // Step 2 to 3: shared values, which apply to every device.
        vm.NextStepCommand.Execute(null);
        vm.SharedSections.SelectMany(s => s.Parameters).Single(p => p.JsonPath == "system.icmp.server").DefaultValue = "9.9.9.9";
        // Step 3 to 4: values set per device.
        vm.NextStepCommand.Execute(null);
        void SetMaxHours(int device, string value)
        {
            // PersonalizableGroups shows the chosen device's values, so the device must be chosen
            // before its value is edited.
            vm.PersonalizeDevice = vm.WizardDevices[device];
            vm.PersonalizableGroups.SelectMany(g => g.Parameters).Single(p => p.JsonPath == "system.runtime.max_runtime_hours").DefaultValue = value;
        }
        SetMaxHours(0, "99");
        SetMaxHours(1, "40");
        // Max hours of 99 is refused, so the wizard stays on step 4 and names the device that
        // failed.
        vm.NextStepCommand.Execute(null);
        Assert.True(vm.IsStep4);
        Assert.Contains("Uno: ", vm.ErrorMessage);
        SetMaxHours(0, "24");
        // With 24 for Uno and 40 for Dos, both devices pass and the wizard leaves step 4.
        vm.NextStepCommand.Execute(null);
        // Exports under the host folder so the files are deleted along with the host.
        vm.ExportPath = host.Dir;
        await vm.GenerateCommand.ExecuteAsync(null);

        Assert.All(vm.Results, r => Assert.True(r.Success, r.ErrorMessage));
        // Each run writes into a new folder named conf_ plus eight digits, an underscore and six
        // digits.
        Assert.Matches(@"conf_\d{8}_\d{6}$", vm.RunFolder);
        var dos = await File.ReadAllTextAsync(Path.Combine(vm.RunFolder, "Dos", "conf.json"));
        var uno = await File.ReadAllTextAsync(Path.Combine(vm.RunFolder, "Uno", "conf.json"));
        // Each device keeps its own value (40 for Dos, 24 for Uno), and the JSON is written
        // without spaces.
        Assert.Contains("\"max_runtime_hours\":40", dos);
        Assert.Contains("\"max_runtime_hours\":24", uno);
        Assert.Contains("\"server\":\"9.9.9.9\"", uno);
        // Beside conf.json, each device folder also gets a zip named after the device.
        Assert.True(File.Exists(Path.Combine(vm.RunFolder, "Uno", "Uno_conf_only.zip")));
    }

    [Fact]
    public async Task Wizard_CsvImportListsValidRowsAndShowsRowErrors()
    {
        using var host = await SignedInAsync();
        var vm = host.Get<GenerationWizardViewModel>();
        var csv = Path.Combine(host.Dir, "d.csv");
        // A header and two rows; row B has a negative number.
        await File.WriteAllTextAsync(csv, "Name,Description,Number,Location,PortLabel\nA,,1,,\nB,,-5,,\n");
        await vm.ImportCsvFileAsync(csv);

        // Only row A is listed, and a positive Id shows it was stored in the database.
        Assert.Equal("A", Assert.Single(vm.WizardDevices).Name);
        Assert.True(vm.WizardDevices[0].Id > 0);
        // Rows are counted from the first data row, so B is row 2.
        Assert.StartsWith("Row 2: Number must be", Assert.Single(vm.CsvErrors));
        Assert.True(vm.HasProgress);
    }

    /// <summary>A conf.json for a device saved in the database, and the provisioning page loaded with it.</summary>
    private static async Task<DeviceProvisioningViewModel> ProvisioningAsync(TestHost host)
    {
        // A random suffix gives the device a unique name.
        var device = await host.Get<IDeviceService>().CreateAsync(new CreateDeviceRequest("Prov" + Guid.NewGuid().ToString("N")[..6], "", 1, "", ""));
        var conf = Path.Combine(host.Dir, "conf.json");
        // The file names the saved device under system.custom_identifier.name and includes the ntp
        // server that the write test later finds on the device.
        await File.WriteAllTextAsync(conf, "{\"system\":{\"rtc\":{\"ntp_server\":\"pool.ntp.org\"},\"icmp\":{\"server\":\"8.8.8.8\"},\"custom_identifier\":{\"name\":\"" + device.Name + "\"}}}");
        var vm = host.Get<DeviceProvisioningViewModel>();
        vm.ConfJsonPath = conf;
        await vm.LoadConfJsonCommand.ExecuteAsync(null);
        await vm.CheckBluetoothStatusCommand.ExecuteAsync(null);
        // Sets the device directly, without a scan; its address also names the folder where the
        // simulated device stores what it receives.
        vm.SelectedDevice = new BluetoothDeviceItemViewModel(new BluetoothDeviceInfo("C0:FF:EE:00:00:01", "ZenleMex-0001", -50, DateTimeOffset.UtcNow));
        // Both the loaded file and the chosen device are needed before writing can start.
        Assert.True(vm.ConfJsonLoaded && vm.WriteToDeviceCommand.CanExecute(null));
        return vm;
    }

    [Fact]
    public async Task Provisioning_WriteWithPin_DeliversFilesAndStoresBackup()
    {
        using var host = await SignedInAsync();
        var vm = await ProvisioningAsync(host);
        // Not awaited yet: the write pauses until the PIN prompt is answered, so awaiting now
        // would never return.
        var write = vm.WriteToDeviceCommand.ExecuteAsync(null);
        await Until(() => vm.IsPinRequired);
        vm.PinEntry = "123456";
        await vm.SubmitPinCommand.ExecuteAsync(null);
        // Awaited only after the PIN, so the asserts below see the finished write.
        await write;

        Assert.StartsWith("✅", vm.WriteStatus);
        // The colons of the address become underscores in the folder name.
        var received = Path.Combine(TestHost.Root, "sim", "C0_FF_EE_00_00_01");
        Assert.Contains("pool.ntp.org", await File.ReadAllTextAsync(Path.Combine(received, "conf.json")));
        // A successful write also stores a backup for the device.
        Assert.Contains((await host.Get<IBackupService>().GetAllBackupSummariesAsync()), s => s.HasBackup);
    }

    [Fact]
    public async Task Provisioning_RefusedPinFailsWithoutBackup()
    {
        using var host = await SignedInAsync();
        var vm = await ProvisioningAsync(host);
        var write = vm.WriteToDeviceCommand.ExecuteAsync(null);
        await Until(() => vm.IsPinRequired);
        // Refusing the prompt ends the pending write as a failure.
        await vm.RejectPinCommand.ExecuteAsync(null);
        await write;

        Assert.True(vm.WriteFailed);
        Assert.StartsWith("✗", vm.WriteStatus);
        // No backup is stored when the write fails.
        Assert.DoesNotContain((await host.Get<IBackupService>().GetAllBackupSummariesAsync()), s => s.HasBackup);
    }

    [Fact]
    public async Task ValidateFile_ReportsRuleIds_ShowsFailure_ClearsAndRefusesNoFile()
    {
        using var host = new TestHost();
        var vm = host.Get<ValidationFileViewModel>();
        // With no file chosen, validation reports an error and gives no result.
        await vm.ValidateCommand.ExecuteAsync(null);
        Assert.NotEmpty(vm.ErrorMessage);
        Assert.False(vm.HasResult);

        vm.FilePath = Path.Combine(host.Dir, "bad.json");
        await File.WriteAllTextAsync(vm.FilePath, """{"system":{"icmp":{"server":"8.8.8.8"}},"connectivity":{"bridge":{"uart":{"baud_rate":1234}}}}""");
        await vm.ValidateCommand.ExecuteAsync(null);
        Assert.False(vm.IsResultValid);
        // Issues are listed in this order, and both rules must be reported.
        Assert.Equal(["R1.1", "R4.1"], vm.ValidationIssues.Select(i => i.RuleId));

        vm.FilePath = Path.Combine(host.Dir, "typed.json");
        // Choosing a new file clears the previous file's issues.
        Assert.Empty(vm.ValidationIssues);
        await File.WriteAllTextAsync(vm.FilePath, """{"system":{"rtc":{"ntp_server":123}}}""");
        await vm.ValidateCommand.ExecuteAsync(null);
        Assert.Equal(["R1.1", "R1.2"], vm.ValidationIssues.Select(i => i.RuleId));

        // Clearing returns the page to its empty state.
        vm.ClearAllCommand.Execute(null);
        Assert.True(vm.IsEmptyState && vm.ValidationIssues.Count == 0);
    }

    [Fact]
    public async Task Settings_KeepsChoices_RefusedCredentialsShowMessage_NewOnesSignOutAndSignIn()
    {
        using var host = await SignedInAsync();
        var vm = host.Get<SettingsViewModel>();
        var signedOut = false;
        vm.CredentialsSaved += (_, _) => signedOut = true;
        await vm.LoadAsync();
        vm.IsDarkTheme = true;
        vm.ExportPath = "/srv/export";
        await vm.SaveCommand.ExecuteAsync(null);
        var settings = await host.Get<ISettingsService>().GetAllAsync();
        // The theme is stored as "Dark" together with the export path.
        Assert.Equal(("Dark", "/srv/export"), (settings.Theme, settings.ExportPath));

        var db = host.Get<AppDbContext>();
        // A user named "tomado" makes that name already taken.
        db.Users.Add(new Core.Entities.User { Username = "tomado" });
        await db.SaveChangesAsync();
        // An empty name, a 65-character name and a taken name must each be refused.
        foreach (var refused in new[] { "", new string('u', 65), "tomado" })
        {
            vm.NewUsername = refused;
            vm.NewPassword = vm.ConfirmPassword = "x";
            await vm.SaveCredentialsCommand.ExecuteAsync(null);
            Assert.NotEmpty(vm.ErrorMessage);
        }
        // Refused credentials don't raise CredentialsSaved, so the user stays signed in.
        Assert.False(signedOut);
        await vm.SaveCommand.ExecuteAsync(null);
        // A normal save clears the error left by the refused credentials.
        Assert.Empty(vm.ErrorMessage);

        vm.NewUsername = "operador";
        vm.NewPassword = vm.ConfirmPassword = "Nueva123!";
        await vm.SaveCredentialsCommand.ExecuteAsync(null);
        // Accepted credentials raise CredentialsSaved so the app can sign out and in again.
        Assert.True(signedOut);
        Assert.True((await host.Get<IAuthenticationService>().AuthenticateAsync(new LoginRequest("operador", "Nueva123!"))).Success);
    }

    [Fact]
    public async Task Recovery_ShowsBackupState_PasswordOpensDeliveredZip_ExportsConfJson()
    {
        using var host = await SignedInAsync();
        // Delivery and export write their files under this export path.
        await host.Get<ISettingsService>().SetAsync("exportPath", Path.Combine(host.Dir, "out"));
        var devices = host.Get<IDeviceService>();
        var backedUp = await devices.CreateAsync(new CreateDeviceRequest("Rec" + Guid.NewGuid().ToString("N")[..6], "", 1, "", ""));
        await devices.CreateAsync(new CreateDeviceRequest("Sin copia", "", 2, "", ""));
        // Only the conf.json is backed up, with no other files, which gives the "Solo conf.json"
        // badge.
        await host.Get<IBackupService>().CreateInternalBackupAsync(backedUp.Id, "{\"b\":2}", null!, null!, null!, null!, null!);

        var vm = host.Get<RecoveryViewModel>();
        string? copied = null;
        vm.CopyToClipboardRequested += (_, text) => copied = text;
        await vm.LoadAsync();
        vm.SelectedItem = vm.DeviceBackupItems.Single(i => i.DeviceName == "Sin copia");
        Assert.True(vm.IsBackupMissing);
        Assert.Equal("Sin copia de seguridad", vm.SelectedItem.BadgeLabel);

        vm.SelectedItem = vm.DeviceBackupItems.Single(i => i.DeviceId == backedUp.Id);
        Assert.Equal("Solo conf.json", vm.SelectedItem.BadgeLabel);
        // Selecting a device loads its details in the background, so the test waits for them.
        await Until(() => vm.HasDetails);
        Assert.Equal("{\"b\":2}", vm.ConfJsonText);
        vm.TogglePasswordVisibilityCommand.Execute(null);
        vm.CopyPasswordCommand.Execute(null);
        // The copied text is the zip password, as its use below shows.
        Assert.Equal(vm.ZipPasswordDisplay, copied);

        await vm.DeliverDownloadCommand.ExecuteAsync(null);
        Assert.True(vm.IsDeliverSuccess, vm.DeliverMessage);
        // Both messages start with a two-character prefix before the file path, which [2..]
        // removes.
        using (var zip = new ZipFile(vm.DeliverMessage[2..]) { Password = copied })
            Assert.NotNull(zip.GetEntry("conf.json"));
        await vm.ExportConfJsonCommand.ExecuteAsync(null);
        Assert.Equal("{\"b\":2}", await File.ReadAllTextAsync(vm.ConfJsonExportMessage[2..]));
    }
}
