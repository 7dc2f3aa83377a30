/*
 * Checks a device configuration JSON text against numbered rules and collects every finding in a
 * ValidationResult instead of throwing. ValidateJson parses the text, warns when it is over 2048
 * UTF-8 bytes, then runs four passes in a fixed order: required server fields, fields required by
 * enable flags, length warnings, and enum and range checks. Every pass reads values by dotted path
 * through TryNavigate and the typed readers. Those readers treat a missing or wrongly typed value
 * as absent, so most checks skip quietly when their key is not there. ValidateFromFile only adds a
 * file-existence check before delegating to ValidateJson.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZendaVo.Application.DTOs.Validation;
using ZendaVo.Application.Services;

namespace ZendaVo.Infrastructure.Services
{
    public class ValidationService : IValidationService
    {
        /// <summary>
        /// The text must start with a letter or digit, followed by letters, digits, hyphens or
        /// dots, with an optional colon and 1 to 5 digits. For example "pool.ntp.org:123" matches,
        /// while "-host" and "[::1]" do not. The port digits are not range-checked here, so
        /// ":99999" matches.
        /// </summary>
        private static readonly Regex ServerAddressRegex = new(
            @"^[a-zA-Z0-9][a-zA-Z0-9\-\.]*(?::\d{1,5})?$",
            RegexOptions.Compiled);

        private static readonly HashSet<int> ValidBaudRates = [300, 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200];
        /// <summary>
        /// These are codes rather than bit counts; the R4.3 message maps 0 to 5-bit through 3 to
        /// 8-bit.
        /// </summary>
        private static readonly HashSet<int> ValidDataBits = [0, 1, 2, 3];
        /// <summary>
        /// Code 1 is left out on purpose, as the R4.2 message states.
        /// </summary>
        private static readonly HashSet<int> ValidParity = [0, 2, 3];
        private static readonly HashSet<int> ValidStopBits = [1, 2, 3];
        private static readonly HashSet<int> ValidTcpMode = [0, 1, 2];
        private static readonly HashSet<int> ValidTransport = [1, 2];

        public ValidationResult ValidateJson(string json)
        {
            var result = new ValidationResult();

            JsonDocument doc;
            // Only JsonException is caught, and a parse failure returns with the single R5.1
            // issue, so no other rule runs.
            try { doc = JsonDocument.Parse(json); }
            catch (JsonException ex)
            {
                result.Issues.Add(new ValidationIssue("R5.1", "json", $"Invalid JSON: {ex.Message}"));
                return result;
            }

            // Bytes are counted, not characters, so 1500 characters of multi-byte text can still
            // exceed 2048 bytes. The result is only a Warning, and validation goes on.
            var byteCount = Encoding.UTF8.GetByteCount(json);
            if (byteCount > 2048)
                result.Issues.Add(new ValidationIssue("R5.2", "json", $"Warning: conf.json size is {byteCount} bytes and exceeds 2 KB.", Core.Enums.ValidationSeverity.Warning));

            // Disposes the parsed document when the method exits. The root element below stays
            // usable until then.
            using var parsed = doc;
            var root = doc.RootElement;
            // Issues are appended in pass order. One field can collect several issues, for example
            // an over-long invalid ntp_server gets both R1.1 and R2.
            ValidateCriticalFields(root, result);
            ValidateConditionals(root, result);
            ValidateMaxLengths(root, result);
            ValidateRangesAndEnums(root, result);

            return result;
        }

        /// <summary>
        /// A missing path gives only R5.3. Any other read failure from File.ReadAllText is not
        /// caught here.
        /// </summary>
        public ValidationResult ValidateFromFile(string filePath)
        {
            var result = new ValidationResult();
            if (!File.Exists(filePath))
            {
                result.Issues.Add(new ValidationIssue("R5.3", "file", $"File not found: {filePath}"));
                return result;
            }
            return ValidateJson(File.ReadAllText(filePath));
        }

        public bool IsValidServerAddress(string value) => !string.IsNullOrWhiteSpace(value) && ServerAddressRegex.IsMatch(value);
        /// <summary>
        /// Counts UTF-16 characters, so at most 64 of them after the blank check.
        /// </summary>
        public bool IsValidUsername(string value) => !string.IsNullOrWhiteSpace(value) && value.Length <= 64;

        private void ValidateCriticalFields(JsonElement root, ValidationResult result)
        {
            // R1.1
            if (TryGetString(root, "system.rtc.ntp_server", out var ntpServer))
            {
                // Only a missing key or a value that is not a string is an error. An empty,
                // whitespace-only or JSON null value passes, because null is read as an empty string.
                if (!string.IsNullOrWhiteSpace(ntpServer) && !IsValidServerAddress(ntpServer))
                    result.Issues.Add(new ValidationIssue("R1.1", "system.rtc.ntp_server",
                        $"'{ntpServer}' is not a valid server address (hostname/IPv4, optional :port)."));
            }
            else
                result.Issues.Add(new ValidationIssue("R1.1", "system.rtc.ntp_server", "system.rtc.ntp_server is required."));

            // R1.2
            if (TryGetString(root, "system.icmp.server", out var icmpServer))
            {
                // Same rule as R1.1: a blank or null value passes, and only a non-blank value is
                // matched against the address pattern.
                if (!string.IsNullOrWhiteSpace(icmpServer) && !IsValidServerAddress(icmpServer))
                    result.Issues.Add(new ValidationIssue("R1.2", "system.icmp.server",
                        $"'{icmpServer}' is not a valid server address."));
            }
            else
                result.Issues.Add(new ValidationIssue("R1.2", "system.icmp.server", "system.icmp.server is required."));
        }

        /// <summary>
        /// A flag that is missing or not a JSON boolean counts as off. For example "enable_vpn":
        /// "true" as a string skips all the VPN checks.
        /// </summary>
        private static void ValidateConditionals(JsonElement root, ValidationResult result)
        {
            if (TryGetBool(root, "connectivity.vpn.enable_vpn", out var vpn) && vpn)
            {
                // Each missing field adds its own R6.1 issue, so one disabled-looking setup can
                // yield up to three.
                RequireNonEmpty(root, "connectivity.vpn.address", "R6.1", result);
                RequireNonEmpty(root, "connectivity.vpn.netmask", "R6.1", result);
                RequireNonEmpty(root, "connectivity.vpn.endpoint", "R6.1", result);
            }

            if (TryGetBool(root, "connectivity.mqtt.enable_mqtt", out var mqtt) && mqtt)
            {
                RequireNonEmpty(root, "connectivity.mqtt.hostname", "R6.2", result);
                RequireNonEmpty(root, "connectivity.mqtt.client_id", "R6.2", result);
            }

            if (TryGetBool(root, "notification.temp.enable_temp_alert", out var tempAlert) && tempAlert)
            {
                // Only the key's existence is checked, so null or a string passes here. The R3.2
                // and R3.3 ranges are checked later, and only for integer values.
                RequirePresent(root, "notification.temp.temp_alert_threshold_c", "R6.3", result);
                RequirePresent(root, "notification.temp.temp_alert_hysteresis_c", "R6.3", result);
                RequirePresent(root, "notification.temp.sample_period_sec", "R6.3", result);
            }

            if (TryGetBool(root, "notification.switch.enable_switch_alert", out var switchAlert) && switchAlert)
            {
                RequirePresent(root, "notification.switch.switch_alert_state", "R6.4", result);
            }
        }

        /// <summary>
        /// Only string values are measured, so a number or object under these paths is never
        /// length-checked. An over-limit value is a Warning, not an error.
        /// </summary>
        private static void ValidateMaxLengths(JsonElement root, ValidationResult result)
        {
            CheckMaxLen(root, "system.custom_identifier.name", 256, result);
            CheckMaxLen(root, "system.custom_identifier.description", 256, result);
            CheckMaxLen(root, "system.custom_identifier.location", 256, result);
            CheckMaxLen(root, "system.rtc.ntp_server", 64, result);
            CheckMaxLen(root, "system.icmp.server", 64, result);
            CheckMaxLen(root, "connectivity.LTE.apn_context.apn", 64, result);
            CheckMaxLen(root, "connectivity.mqtt.hostname", 128, result);
            CheckMaxLen(root, "connectivity.mqtt.client_id", 64, result);
            CheckMaxLen(root, "connectivity.vpn.endpoint", 255, result);
        }

        /// <summary>
        /// Every check runs only when the value is a JSON number that fits in Int32. The string
        /// "9600", the fraction 9600.5 or 4294967296 are skipped without an issue.
        /// </summary>
        private static void ValidateRangesAndEnums(JsonElement root, ValidationResult result)
        {
            // R4.1 baud_rate
            if (TryGetInt(root, "connectivity.bridge.uart.baud_rate", out var baud) && !ValidBaudRates.Contains(baud))
                result.Issues.Add(new ValidationIssue("R4.1", "connectivity.bridge.uart.baud_rate",
                    $"baud_rate {baud} is not allowed. Valid: 300,1200,2400,4800,9600,19200,38400,57600,115200."));

            // R4.2 parity (1 is invalid)
            if (TryGetInt(root, "connectivity.bridge.uart.parity", out var parity) && !ValidParity.Contains(parity))
                result.Issues.Add(new ValidationIssue("R4.2", "connectivity.bridge.uart.parity",
                    $"parity {parity} is invalid. Allowed: 0 (None), 2 (Even), 3 (Odd). Value 1 is not valid."));

            // R4.3 data_bits
            if (TryGetInt(root, "connectivity.bridge.uart.data_bits", out var dataBits) && !ValidDataBits.Contains(dataBits))
                result.Issues.Add(new ValidationIssue("R4.3", "connectivity.bridge.uart.data_bits",
                    $"data_bits {dataBits} invalid. Allowed: 0=5-bit, 1=6-bit, 2=7-bit, 3=8-bit."));

            // R4.4 stop_bits
            if (TryGetInt(root, "connectivity.bridge.uart.stop_bits", out var stopBits) && !ValidStopBits.Contains(stopBits))
                result.Issues.Add(new ValidationIssue("R4.4", "connectivity.bridge.uart.stop_bits",
                    $"stop_bits {stopBits} invalid. Allowed: 1, 2, 3."));

            // R4.5 tcp mode
            if (TryGetInt(root, "connectivity.bridge.tcp.mode", out var tcpMode) && !ValidTcpMode.Contains(tcpMode))
                result.Issues.Add(new ValidationIssue("R4.5", "connectivity.bridge.tcp.mode",
                    $"TCP mode {tcpMode} invalid. Allowed: 0=Disabled, 1=TCP, 2=Modbus TCP."));

            // R4.6 mqtt transport
            if (TryGetInt(root, "connectivity.mqtt.transport", out var transport) && !ValidTransport.Contains(transport))
                result.Issues.Add(new ValidationIssue("R4.6", "connectivity.mqtt.transport",
                    $"transport {transport} invalid. Allowed: 1=TCP, 2=TLS/SSL."));

            // R3.1 ntp_port
            if (TryGetInt(root, "system.rtc.ntp_port", out var ntpPort))
            {
                // Both bounds are inclusive, so 0 and 65536 are rejected and 1 and 65535 pass.
                if (ntpPort < 1 || ntpPort > 65535)
                    result.Issues.Add(new ValidationIssue("R3.1", "system.rtc.ntp_port", $"ntp_port {ntpPort} out of range [1–65535]."));
            }

            // R3.2 temp threshold
            if (TryGetInt(root, "notification.temp.temp_alert_threshold_c", out var threshold))
            {
                // The range is inclusive: -40 and 125 pass, 126 and -41 fail.
                if (threshold < -40 || threshold > 125)
                    result.Issues.Add(new ValidationIssue("R3.2", "notification.temp.temp_alert_threshold_c",
                        $"temp_alert_threshold_c {threshold} out of range [-40–125]."));
            }

            // R3.3 hysteresis
            if (TryGetInt(root, "notification.temp.temp_alert_hysteresis_c", out var hyst))
            {
                if (hyst < 0 || hyst > 50)
                    result.Issues.Add(new ValidationIssue("R3.3", "notification.temp.temp_alert_hysteresis_c",
                        $"temp_alert_hysteresis_c {hyst} out of range [0–50]."));
            }
        }

        // ── Helpers ───────────────────────────────────────────────────────────

        private static bool TryNavigate(JsonElement root, string path, out JsonElement element)
        {
            // Walks one property per dot-separated segment, for example
            // root["system"]["rtc"]["ntp_server"]. Lookup is case-sensitive, so "LTE" must match
            // exactly. A key whose own name contains a dot cannot be reached. The leaf may be of
            // any kind.
            element = root;
            foreach (var segment in path.Split('.'))
            {
                // Stops as soon as an intermediate value is an array, scalar or null, or the
                // segment is missing.
                if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(segment, out element))
                    return false;
            }
            return true;
        }

        private static bool TryGetString(JsonElement root, string path, out string value)
        {
            value = string.Empty;
            // A number, boolean, object or array is not a string, so it reads as absent.
            if (!TryNavigate(root, path, out var el) || el.ValueKind is not (JsonValueKind.String or JsonValueKind.Null))
                return false;
            // GetString returns null for a JSON null, which is turned into an empty string here.
            value = el.GetString() ?? string.Empty;
            return true;
        }

        private static bool TryGetBool(JsonElement root, string path, out bool value)
        {
            value = false;
            if (!TryNavigate(root, path, out var el)) return false;
            // Set before the return, so a non-boolean leaf reports false both as the value and as
            // the return.
            value = el.ValueKind == JsonValueKind.True;
            return el.ValueKind is JsonValueKind.True or JsonValueKind.False;
        }

        private static bool TryGetInt(JsonElement root, string path, out int value)
        {
            value = 0;
            if (!TryNavigate(root, path, out var el)) return false;
            // TryGetInt32 fails on fractions or values outside Int32, and the value then stays 0
            // while the method returns false.
            return el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out value);
        }

        private static void RequireNonEmpty(JsonElement root, string path, string ruleId, ValidationResult result)
        {
            // An absent key, a null or non-string value, or a blank string all give the same
            // "required" issue.
            if (!TryGetString(root, path, out var val) || string.IsNullOrWhiteSpace(val))
                result.Issues.Add(new ValidationIssue(ruleId, path, $"{path} is required when its enable flag is true."));
        }

        /// <summary>
        /// Any value kind, including JSON null, counts as present.
        /// </summary>
        private static void RequirePresent(JsonElement root, string path, string ruleId, ValidationResult result)
        {
            if (!TryNavigate(root, path, out _))
                result.Issues.Add(new ValidationIssue(ruleId, path, $"{path} must be present when its enable flag is true."));
        }

        /// <summary>
        /// Length is counted in UTF-16 characters, not bytes. All paths share rule id "R2", and the
        /// path in the issue tells them apart.
        /// </summary>
        private static void CheckMaxLen(JsonElement root, string path, int max, ValidationResult result)
        {
            if (TryGetString(root, path, out var val) && val.Length > max)
                result.Issues.Add(new ValidationIssue("R2", path,
                    $"{path} exceeds max length of {max} ({val.Length} chars).",
                    Core.Enums.ValidationSeverity.Warning));
        }
    }
}
