/*
 * Manages device records: it reads, creates, updates and deletes them through the device
 * repository and turns each entity into a DeviceDto with ToDto. It also loads devices from a CSV
 * file whose header has Name, Description, Number, Location and PortLabel columns.
 * ImportFromCsvAsync checks each row, keeps valid devices in memory, saves them in one batch, and
 * then writes an ImportLog entry that holds the counts, the error text and the current user's id.
 * ParseCsvAsync applies matching row checks but only returns DTOs, with no save and no log. Both
 * create and import derive DeviceId from the name through GenerateDeviceId and take timestamps
 * from the injected clock.
 */
using System.Globalization;
using System.IO;
using System.Text;
using CsvHelper;
using CsvHelper.Configuration;
using ZendaVo.Application.DTOs.Devices;
using ZendaVo.Application.Services;
using ZendaVo.Core.Entities;
using ZendaVo.Core.Enums;
using ZendaVo.Core.Exceptions;
using ZendaVo.Core.Interfaces.Repositories;
using ZendaVo.Core.Interfaces.Services;
using Microsoft.Extensions.Logging;

namespace ZendaVo.Infrastructure.Services;

public class DeviceService : IDeviceService
{
    private readonly IDeviceRepository _deviceRepo;
    private readonly IImportLogRepository _importLogRepo;
    private readonly ICurrentUserService _currentUser;
    private readonly IDateTimeService _clock;
    private readonly ILogger<DeviceService> _logger;

    public DeviceService(
        IDeviceRepository deviceRepo,
        IImportLogRepository importLogRepo,
        ICurrentUserService currentUser,
        IDateTimeService clock,
        ILogger<DeviceService> logger)
    {
        _deviceRepo = deviceRepo;
        _importLogRepo = importLogRepo;
        _currentUser = currentUser;
        _clock = clock;
        _logger = logger;
    }

    public async Task<IEnumerable<DeviceDto>> GetAllAsync(CancellationToken ct = default)
    {
        var devices = await _deviceRepo.GetAllAsync(ct);
        // Select is deferred, so ToDto runs only when the caller enumerates the result, not inside
        // this await.
        return devices.Select(ToDto);
    }

    public async Task<DeviceDto?> GetByDeviceIdAsync(string deviceId, CancellationToken ct = default)
    {
        var device = await _deviceRepo.GetByDeviceIdAsync(deviceId, ct);
        // A missing device gives null here, whereas UpdateAsync and DeleteAsync throw
        // NotFoundException.
        return device is null ? null : ToDto(device);
    }

    public async Task<DeviceDto?> GetByNameAsync(string name, CancellationToken ct = default)
    {
        var device = await _deviceRepo.GetByNameAsync(name, ct);
        return device is null ? null : ToDto(device);
    }

    public async Task<DeviceDto> CreateAsync(CreateDeviceRequest request, CancellationToken ct = default)
    {
        // The whitespace check runs on the untrimmed name, so a name of only spaces is rejected
        // rather than stored empty.
        if (string.IsNullOrWhiteSpace(request.Name))
            throw new DomainException("Name is required.");
        if (request.Number < 0)
            throw new DomainException("Number must be 0 or greater.");

        // One timestamp is read so that CreatedAt and UpdatedAt are equal on a new device.
        var now = _clock.UtcNow;
        var device = new Device
        {
            DeviceId        = GenerateDeviceId(request.Name),
            DeviceName      = request.Name.Trim(),
            Description     = request.Description?.Trim() ?? string.Empty,
            Number          = request.Number,
            Location        = request.Location?.Trim() ?? string.Empty,
            PortLabel       = request.PortLabel?.Trim() ?? string.Empty,
            EnableLastGasp  = request.EnableLastGasp,
            EnableTempAlert = request.EnableTempAlert,
            EnableSwitchAlert = request.EnableSwitchAlert,
            EnableVpn       = request.EnableVpn,
            EnableMqtt      = request.EnableMqtt,
            CreatedAt       = now,
            UpdatedAt       = now,
        };

        await _deviceRepo.AddAsync(device, ct);
        await _deviceRepo.SaveChangesAsync(ct);

        _logger.LogInformation("Device '{Name}' created (id={Id}).", device.DeviceName, device.Id);
        return ToDto(device);
    }

    public async Task<DeviceDto> UpdateAsync(int id, UpdateDeviceRequest request, CancellationToken ct = default)
    {
        // The lookup comes before validation, so an unknown id reports NotFoundException even when
        // the request is also invalid.
        var device = await _deviceRepo.GetByIdAsync(id, ct)
                     ?? throw new NotFoundException("Device", id);

        if (string.IsNullOrWhiteSpace(request.Name))
            throw new DomainException("Name is required.");
        if (request.Number < 0)
            throw new DomainException("Number must be 0 or greater.");

        // DeviceId and CreatedAt are not touched, so renaming a device keeps the id it was given
        // at creation.
        device.DeviceName       = request.Name.Trim();
        device.Description      = request.Description?.Trim() ?? string.Empty;
        device.Number           = request.Number;
        device.Location         = request.Location?.Trim() ?? string.Empty;
        device.PortLabel        = request.PortLabel?.Trim() ?? string.Empty;
        device.EnableLastGasp   = request.EnableLastGasp;
        device.EnableTempAlert  = request.EnableTempAlert;
        device.EnableSwitchAlert = request.EnableSwitchAlert;
        device.EnableVpn        = request.EnableVpn;
        device.EnableMqtt       = request.EnableMqtt;
        device.UpdatedAt        = _clock.UtcNow;

        // No update call is made here; the changes are persisted by SaveChangesAsync on the
        // instance returned by GetByIdAsync.
        await _deviceRepo.SaveChangesAsync(ct);

        _logger.LogInformation("Device {Id} ('{Name}') updated.", id, device.DeviceName);
        return ToDto(device);
    }

    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        // An unknown id throws before anything is deleted or saved.
        var device = await _deviceRepo.GetByIdAsync(id, ct)
                     ?? throw new NotFoundException("Device", id);

        await _deviceRepo.DeleteAsync(device, ct);
        await _deviceRepo.SaveChangesAsync(ct);

        _logger.LogInformation("Device {Id} ('{Name}') deleted.", id, device.DeviceName);
    }

    public async Task<CsvImportResultDto> ImportFromCsvAsync(string filePath, CancellationToken ct = default)
    {
        // A missing file throws before any parsing, so no ImportLog entry is written in that case.
        if (!File.Exists(filePath))
            throw new FileNotFoundException($"CSV file not found: {filePath}", filePath);

        var errors = new List<string>();
        var toImport = new List<Device>();
        var now = _clock.UtcNow;
        // Counts data rows only, because the header is consumed separately; it becomes
        // TotalRecords and the row number in each error message.
        var lineNumber = 0;

        var config = new CsvConfiguration(CultureInfo.InvariantCulture)
        {
            HasHeaderRecord = true,
            TrimOptions = TrimOptions.Trim,
            MissingFieldFound = null  // treat missing fields as empty strings
        };

        using (var reader = new StreamReader(filePath))
        using (var csv = new CsvReader(reader, config))
        {
            // The first read plus ReadHeader loads the column names so that GetField can look
            // fields up by header name.
            await csv.ReadAsync();
            csv.ReadHeader();

            while (await csv.ReadAsync())
            {
                lineNumber++;
                // Cancellation is checked once per row; devices are only held in memory until the
                // loop ends, so cancelling here saves nothing.
                ct.ThrowIfCancellationRequested();

                // Any exception while reading a row becomes an error entry and the loop moves on,
                // so each row ends up either imported or counted as an error.
                try
                {
                    var name        = csv.GetField("Name") ?? string.Empty;
                    var description = csv.GetField("Description") ?? string.Empty;
                    var numberRaw   = csv.GetField("Number") ?? "0";
                    var location    = csv.GetField("Location") ?? string.Empty;
                    var portLabel   = csv.GetField("PortLabel") ?? string.Empty;

                    // Validate required fields per row
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        errors.Add($"Row {lineNumber}: Name is required.");
                        continue;
                    }

                    // For example "12" passes, while "-1", "1.5" and an empty field are all
                    // recorded as errors.
                    if (!long.TryParse(numberRaw, out var number) || number < 0)
                    {
                        errors.Add($"Row {lineNumber}: Number must be a non-negative integer for device '{name}'.");
                        continue;
                    }

                    // Detect duplicates within the file before touching the DB
                    if (toImport.Any(d => d.DeviceName == name))
                    {
                        errors.Add($"Row {lineNumber}: Duplicate Name '{name}' in this file.");
                        continue;
                    }

                    if (toImport.Any(d => d.Number == number))
                    {
                        errors.Add($"Row {lineNumber}: Duplicate Number '{number}' in this file.");
                        continue;
                    }

                    // The enable flags are not set, so imported devices keep Device's default
                    // values for them.
                    toImport.Add(new Device
                    {
                        DeviceId    = GenerateDeviceId(name),
                        DeviceName  = name.Trim(),
                        Description = description.Trim(),
                        Number      = number,
                        Location    = location.Trim(),
                        PortLabel   = portLabel.Trim(),
                        CreatedAt   = now,
                        UpdatedAt   = now,
                    });
                }
                catch (Exception ex)
                {
                    errors.Add($"Row {lineNumber}: Parse error — {ex.Message}");
                }
            }
        }

        // All valid rows are added and saved together in one call, and the save is skipped when no
        // row passed.
        if (toImport.Count > 0)
        {
            await _deviceRepo.AddRangeAsync(toImport, ct);
            await _deviceRepo.SaveChangesAsync(ct);
        }

        _logger.LogInformation(
            "CSV import '{File}': {Imported} imported, {Errors} errors (total rows: {Total}).",
            Path.GetFileName(filePath), toImport.Count, errors.Count, lineNumber);

        if (errors.Count > 0)
        {
            _logger.LogWarning("CSV import had {ErrorCount} row error(s) — see ImportLog for details.", errors.Count);
        }

        // Write ImportLog entry
        var log = new ImportLog
        {
            ImportedAt   = now,
            FileName     = Path.GetFileName(filePath),
            TotalRecords = lineNumber,
            SuccessCount = toImport.Count,
            ErrorCount   = errors.Count,
            ImportType   = ImportType.Full,
            Details      = errors.Count > 0 ? string.Join("\n", errors) : null,
            UserId       = _currentUser.UserId,
        };

        // This save runs after the device save, so the devices are already stored when the log
        // entry is written.
        await _importLogRepo.AddAsync(log, ct);
        await _importLogRepo.SaveChangesAsync(ct);

        // Total always equals imported plus errors, because each row takes exactly one of those
        // paths.
        return new CsvImportResultDto(lineNumber, toImport.Count, errors.Count, errors.AsReadOnly());
    }

    /// <summary>
    /// This is a dry run: it never touches a repository or the import log.
    /// </summary>
    public async Task<ParsedCsvResultDto> ParseCsvAsync(string filePath, CancellationToken ct = default)
    {
        if (!File.Exists(filePath))
            throw new FileNotFoundException($"CSV file not found: {filePath}", filePath);

        var errors = new List<string>();
        var parsed = new List<DeviceDto>();
        // The sets give constant-time duplicate checks; names are trimmed and compared ordinally,
        // so "Gate" and "gate" are treated as different names.
        var seenNames = new HashSet<string>(StringComparer.Ordinal);
        var seenNumbers = new HashSet<long>();
        var lineNumber = 0;

        var config = new CsvConfiguration(CultureInfo.InvariantCulture)
        {
            HasHeaderRecord = true,
            TrimOptions = TrimOptions.Trim,
            MissingFieldFound = null
        };

        // Using declarations keep the reader open until the method returns, after logging.
        using var reader = new StreamReader(filePath);
        using var csv = new CsvReader(reader, config);

        await csv.ReadAsync();
        csv.ReadHeader();

        while (await csv.ReadAsync())
        {
            lineNumber++;
            ct.ThrowIfCancellationRequested();

            try
            {
                var name        = csv.GetField("Name") ?? string.Empty;
                var description = csv.GetField("Description") ?? string.Empty;
                var numberRaw   = csv.GetField("Number") ?? "0";
                var location    = csv.GetField("Location") ?? string.Empty;
                var portLabel   = csv.GetField("PortLabel") ?? string.Empty;

                if (string.IsNullOrWhiteSpace(name))
                {
                    errors.Add($"Row {lineNumber}: Name is required.");
                    continue;
                }

                if (!long.TryParse(numberRaw, out var number) || number < 0)
                {
                    errors.Add($"Row {lineNumber}: Number must be a non-negative integer for device '{name}'.");
                    continue;
                }

                if (!seenNames.Add(name.Trim()))
                {
                    errors.Add($"Row {lineNumber}: Duplicate Name '{name}' in this file.");
                    continue;
                }

                if (!seenNumbers.Add(number))
                {
                    errors.Add($"Row {lineNumber}: Duplicate Number '{number}' in this file.");
                    continue;
                }

                // Id is 0 and every flag is false, because these rows have not been saved and the
                // CSV has no flag columns.
                parsed.Add(new DeviceDto(
                    Id:        0,
                    DeviceId:  GenerateDeviceId(name),
                    Name:      name.Trim(),
                    Description: description.Trim(),
                    Number:    number,
                    Location:  location.Trim(),
                    PortLabel: portLabel.Trim(),
                    EnableLastGasp:   false,
                    EnableTempAlert:  false,
                    EnableSwitchAlert: false,
                    EnableVpn:        false,
                    EnableMqtt:       false));
            }
            catch (Exception ex)
            {
                errors.Add($"Row {lineNumber}: Parse error — {ex.Message}");
            }
        }

        _logger.LogInformation(
            "CSV parse (no save) '{File}': {Parsed} valid, {Errors} errors (total rows: {Total}).",
            Path.GetFileName(filePath), parsed.Count, errors.Count, lineNumber);

        // The DTO carries the valid rows, the total row count, the error count and the messages.
        return new ParsedCsvResultDto(parsed.AsReadOnly(), lineNumber, errors.Count, errors.AsReadOnly());
    }

    private static string GenerateDeviceId(string name)
    {
        // Create a safe identifier: keep letters and digits, turn spaces, dashes and underscores
        // into underscores and drop every other character.
        var sb = new StringBuilder();
        // For example "  Main Gate #3 " is trimmed, spaces become underscores and '#' is dropped,
        // giving "Main_Gate_3". Runs of separators are not merged, so "A  B" gives "A__B", and "A
        // B" and "A-B" both map to "A_B".
        foreach (var ch in name.Trim())
        {
            // char.IsLetterOrDigit also accepts non-ASCII letters and digits, so those are kept in
            // the id.
            if (char.IsLetterOrDigit(ch))
                sb.Append(ch);
            else if (ch == ' ' || ch == '-' || ch == '_' )
                sb.Append('_');
        }

        // Remove leading/trailing underscores
        var id = sb.ToString().Trim('_');

        // Enforce max 95 chars
        if (id.Length > 95)
            id = id[..95];

        // A name with no letters or digits, such as "###", trims to empty and falls back to
        // "device". The 95-character cut happens after the underscore trim, so a truncated id can
        // still end in an underscore.
        return string.IsNullOrEmpty(id) ? "device" : id;
    }

    /// <summary>
    /// The arguments are positional, so their order must match DeviceDto's constructor parameters.
    /// </summary>
    private static DeviceDto ToDto(Device d) => new(
        d.Id, d.DeviceId, d.DeviceName, d.Description,
        d.Number, d.Location, d.PortLabel,
        d.EnableLastGasp, d.EnableTempAlert, d.EnableSwitchAlert, d.EnableVpn, d.EnableMqtt);
}
