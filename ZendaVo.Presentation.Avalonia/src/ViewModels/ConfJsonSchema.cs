/*
 * Builds the fixed set of template-designer sections, each a TemplateSectionViewModel holding
 * ParameterViewModel entries keyed by a dotted JSON path. BuildStandardSections is the only public
 * entry: it calls eleven private builders in a set order, then calls WireDependencies on each
 * resulting section. Every parameter is created through Param, which fills the view model, stores
 * bounds and the read-only flag, calls SyncEnumFromDefault, and attaches a type-specific option
 * list chosen by JSON path. The static option tables are created once and reused by every build.
 * Localized display text is read from the supplied ILocalizationService at build time.
 */
using System.Collections.Generic;
using ZendaVo.Application.Services;
using ZendaVo.Core.Enums;

namespace ZendaVo.Presentation.Avalonia.ViewModels;

/// <summary>
/// Holds no mutable state of its own. Each call to BuildStandardSections creates new section and
/// parameter view models, so every caller gets its own editable objects.
/// </summary>
public static class ConfJsonSchema
{
    /// <summary>
    /// Each EnumOption pairs a display label (first argument) with the stored value string
    /// (second). Stored values are not necessarily positions in the array, as the parity table
    /// below shows.
    /// </summary>
    private static readonly EnumOption[] ContextTypeOptions =
    {
        new("IPv4", "1")
    };

    /// <summary>
    /// Used twice: as the general enumOptions of the apn_context auth_method parameter, and again
    /// in Param, which assigns it to AuthEnumOptions for any path ending in ".auth_method". The
    /// default "0" selects None.
    /// </summary>
    private static readonly EnumOption[] AuthMethodOptions =
    {
        new("None", "0"), new("PAP", "1"), new("CHAP", "2")
    };

    /// <summary>
    /// The bridge_uart port parameter defaults to "0", which selects the first entry, RS232.
    /// </summary>
    private static readonly EnumOption[] UartModeOptions =
    {
        new("RS232", "0"), new("RS485", "1")
    };

    /// <summary>
    /// Labels and stored values are identical here, so the saved value is the rate itself. The
    /// default "9600" matches the seventh entry.
    /// </summary>
    private static readonly EnumOption[] UartBaudRateOptions =
    {
        new("110", "110"),    new("300", "300"),    new("600", "600"),
        new("1200", "1200"),  new("2400", "2400"),  new("4800", "4800"),
        new("9600", "9600"),  new("14400", "14400"), new("19200", "19200"),
        new("38400", "38400"), new("57600", "57600"), new("115200", "115200")
    };

    /// <summary>
    /// Stored values are indexes, not bit counts. "8 bits" saves "3", so the bridge_uart default of
    /// "3" selects 8 bits.
    /// </summary>
    private static readonly EnumOption[] UartDataBitsOptions =
    {
        new("5 bits", "0"), new("6 bits", "1"), new("7 bits", "2"), new("8 bits", "3")
    };

    /// <summary>
    /// Values skip "1": None is "0", Even is "2" and Odd is "3". A saved "1" therefore matches no
    /// entry in this table.
    /// </summary>
    private static readonly EnumOption[] UartParityOptions =
    {
        new("None", "0"), new("Even", "2"), new("Odd", "3")
    };

    /// <summary>
    /// Stored values are offset from the labels: "1 bit" saves "1", while "2 bits" saves "3". The
    /// default "1" selects 1 bit.
    /// </summary>
    private static readonly EnumOption[] UartStopBitsOptions =
    {
        new("1 bit", "1"), new("1.5 bits", "2"), new("2 bits", "3")
    };

    /// <summary>
    /// The bridge_tcp mode parameter defaults to "1", which selects the TCP entry rather than None.
    /// </summary>
    private static readonly EnumOption[] TcpModeOptions =
    {
        new("None", "0"), new("TCP", "1"), new("Modbus TCP", "2")
    };

    /// <summary>
    /// This field has the same name as the ParameterViewModel property assigned in Param. Inside
    /// Param's object setter the right-hand side resolves to this static array. The default "0"
    /// selects Low.
    /// </summary>
    private static readonly EnumOption[] SwitchAlertStateOptions =
    {
        new("Low", "0"), new("High", "1")
    };

    /// <summary>Predefined APN entries. Picker displays the operator name; saved value
    /// is the APN string itself. "Custom APN" maps to empty string.</summary>
    private static readonly EnumOption[] PredefinedApnOptions =
    {
        new("Custom APN", ""),
        new("Noatec", "iot.1nce.net"),
        new("Avantel (lte.avantel.com.co)", "lte.avantel.com.co"),
        new("Claro (internet.comcel.com.co)", "internet.comcel.com.co"),
        new("ETB (internetmoviletb.net.co)", "internetmoviletb.net.co"),
        new("Móvil Éxito (movilexito.net.co)", "movilexito.net.co"),
        new("Movistar (internet.movistar.com.co)", "internet.movistar.com.co"),
        new("Tigo (web.colombiamovil.com.co)", "web.colombiamovil.com.co"),
        new("Uff (web.uffmovil.com)", "web.uffmovil.com"),
        new("Virgin Mobile (web.vmc.net.co)", "web.vmc.net.co")
    };

    /// <summary>
    /// Builds the standard (base-schema) sections for the template designer.
    /// </summary>
    public static IEnumerable<TemplateSectionViewModel> BuildStandardSections(ILocalizationService loc)
    {
        // Array order matches SectionOrder 0 through 10. Only rtc and icmp are marked required.
        // Sections 0–3 are BasicConfiguration, 4–8 are Connectivity, and 9–10 are Notification.
        var sections = new[]
        {
            BuildDeviceIdentification(loc),
            BuildRtc(loc),
            BuildIcmp(loc),
            BuildRuntime(loc),
            BuildApnContext(loc),
            BuildVpn(loc),
            BuildBridgeUart(loc),
            BuildBridgeTcp(loc),
            BuildMqtt(loc),
            BuildTempAlertConfig(loc),
            BuildSwitchAlertConfig(loc)
        };

        // Runs once per section, after that section's initializer has added every parameter. The
        // dependsOn name/value pairs set through Param refer to sibling parameters in the same
        // section, such as transport and skip_cert_cn_check in the MQTT section.
        foreach (var s in sections)
            s.WireDependencies();

        // The array itself is returned, not a lazy sequence. Enumerating the result more than once
        // yields the same section instances and does not rebuild them or repeat the wiring.
        return sections;
    }

    /// <summary>Section 0: device identification (custom_identifier).</summary>
    private static TemplateSectionViewModel BuildDeviceIdentification(ILocalizationService loc) => new()
    {
        SectionType = SectionType.BasicConfiguration,
        SubsectionName = "custom_identifier",
        DisplayName = loc["Schema.DeviceId"],
        Description = "Device identification fields (port_label and description)",
        SectionOrder = 0,
        IsRequired = false,
        Parameters =
        {
            Param("system.custom_identifier.port_label", "port_label", loc["Schema.DeviceId.PortLabel"], ParameterType.String, false, "", 0, isPersonalizable: true),
            Param("system.custom_identifier.description", "description", loc["Schema.DeviceId.Description"], ParameterType.String, false, "", 1, isPersonalizable: true)
        }
    };

    /// <summary>Section 1: RTC/NTP settings.</summary>
    private static TemplateSectionViewModel BuildRtc(ILocalizationService loc) => new()
    {
        SectionType = SectionType.BasicConfiguration,
        SubsectionName = "rtc",
        DisplayName = loc["Schema.Rtc"],
        Description = "Real Time Clock / NTP synchronization",
        SectionOrder = 1,
        IsRequired = true,
        Parameters =
        {
            Param("system.rtc.ntp_server", "ntp_server", loc["Schema.Rtc.NtpServer"], ParameterType.String, true, "pool.ntp.org", 0),
            Param("system.rtc.ntp_port", "ntp_port", loc["Schema.Rtc.NtpPort"], ParameterType.Int, false, "123", 1),
            Param("system.rtc.sync_interval_hours", "sync_interval_hours", loc["Schema.Rtc.SyncInterval"], ParameterType.Int, false, "12", 2, maxValue: "12")
        }
    };

    /// <summary>Section 2: ICMP connectivity check.</summary>
    private static TemplateSectionViewModel BuildIcmp(ILocalizationService loc) => new()
    {
        SectionType = SectionType.BasicConfiguration,
        SubsectionName = "icmp",
        DisplayName = loc["Schema.Icmp"],
        Description = "ICMP connectivity check (ping)",
        SectionOrder = 2,
        IsRequired = true,
        Parameters =
        {
            Param("system.icmp.server", "server", loc["Schema.Icmp.Server"], ParameterType.String, true, "8.8.8.8", 0),
            Param("system.icmp.count", "count", loc["Schema.Icmp.Count"], ParameterType.Int, false, "4", 1),
            Param("system.icmp.interval", "interval", loc["Schema.Icmp.Interval"], ParameterType.Int64, false, "1000", 2),
            Param("system.icmp.timeout", "timeout", loc["Schema.Icmp.Timeout"], ParameterType.Int64, false, "5000", 3)
        }
    };

    /// <summary>Section 3: Runtime limit.</summary>
    private static TemplateSectionViewModel BuildRuntime(ILocalizationService loc) => new()
    {
        SectionType = SectionType.BasicConfiguration,
        SubsectionName = "runtime",
        DisplayName = loc["Schema.Runtime"],
        Description = loc["Schema.Runtime.Desc"],
        SectionOrder = 3,
        IsRequired = false,
        Parameters =
        {
            Param("system.runtime.max_runtime_hours", "max_runtime_hours", loc["Schema.Runtime.MaxHours"], ParameterType.Int64, false, "24", 0, isPersonalizable: true, minValue: "0", maxValue: "48")
        }
    };

    /// <summary>Section 4: APN/Context connectivity settings.</summary>
    private static TemplateSectionViewModel BuildApnContext(ILocalizationService loc) => new()
    {
        SectionType = SectionType.Connectivity,
        SubsectionName = "apn_context",
        DisplayName = loc["Schema.ApnContext"],
        Description = "LTE/4G APN connection settings",
        SectionOrder = 4,
        IsRequired = false,
        Parameters =
        {
            Param("connectivity.LTE.apn_context.context_type", "context_type", loc["Schema.ApnContext.ContextType"], ParameterType.Enum, false, "1", 0, enumOptions: ContextTypeOptions, isPersonalizable: true),
            Param("connectivity.LTE.apn_context.apn", "apn", loc["Schema.ApnContext.Apn"], ParameterType.Enum, false, "", 1, enumOptions: PredefinedApnOptions, isCustomApn: true, isPersonalizable: true),
            Param("connectivity.LTE.apn_context.user", "user", loc["Schema.ApnContext.User"], ParameterType.String, false, "", 2, isPersonalizable: true),
            Param("connectivity.LTE.apn_context.password", "password", loc["Schema.ApnContext.Password"], ParameterType.String, false, "", 3, isPersonalizable: true),
            Param("connectivity.LTE.apn_context.auth_method", "auth_method", loc["Schema.ApnContext.AuthMethod"], ParameterType.Enum, false, "0", 4, enumOptions: AuthMethodOptions, isPersonalizable: true)
        }
    };

    /// <summary>Section 5: VPN WireGuard defaults.</summary>
    private static TemplateSectionViewModel BuildVpn(ILocalizationService loc) => new()
    {
        SectionType = SectionType.Connectivity,
        SubsectionName = "vpn",
        DisplayName = loc["Schema.Vpn"],
        Description = "WireGuard VPN tunnel defaults (conditional: enable_vpn per device)",
        SectionOrder = 5,
        IsRequired = false,
        Parameters =
        {
            Param("connectivity.vpn.address", "address", loc["Schema.Vpn.Address"], ParameterType.String, false, "", 0, isPersonalizable: true),
            Param("connectivity.vpn.netmask", "netmask", loc["Schema.Vpn.Netmask"], ParameterType.String, false, "", 1, isPersonalizable: true),
            Param("connectivity.vpn.endpoint", "endpoint", loc["Schema.Vpn.Endpoint"], ParameterType.String, false, "", 2, isPersonalizable: true),
            Param("connectivity.vpn.port", "port", loc["Schema.Vpn.Port"], ParameterType.Int, false, "51820", 3, isPersonalizable: true),
            Param("connectivity.vpn.keepalive", "keepalive", loc["Schema.Vpn.Keepalive"], ParameterType.Int, false, "25", 4, isPersonalizable: true)
        }
    };

    /// <summary>Section 6: Serial Bridge UART/RS232/RS485 settings.</summary>
    private static TemplateSectionViewModel BuildBridgeUart(ILocalizationService loc) => new()
    {
        SectionType = SectionType.Connectivity,
        SubsectionName = "bridge_uart",
        DisplayName = loc["Schema.BridgeUart"],
        Description = "UART/RS232/RS485 serial port configuration",
        SectionOrder = 6,
        IsRequired = false,
        Parameters =
        {
            Param("connectivity.bridge.uart.port", "port", loc["Schema.BridgeUart.Port"], ParameterType.Enum, false, "0", 0, enumOptions: UartModeOptions, isPersonalizable: true),
            Param("connectivity.bridge.uart.baud_rate", "baud_rate", loc["Schema.BridgeUart.BaudRate"], ParameterType.Enum, false, "9600", 1, enumOptions: UartBaudRateOptions, isPersonalizable: true),
            Param("connectivity.bridge.uart.data_bits", "data_bits", loc["Schema.BridgeUart.DataBits"], ParameterType.Enum, false, "3", 2, enumOptions: UartDataBitsOptions, isPersonalizable: true),
            Param("connectivity.bridge.uart.parity", "parity", loc["Schema.BridgeUart.Parity"], ParameterType.Enum, false, "0", 3, enumOptions: UartParityOptions, isPersonalizable: true),
            Param("connectivity.bridge.uart.stop_bits", "stop_bits", loc["Schema.BridgeUart.StopBits"], ParameterType.Enum, false, "1", 4, enumOptions: UartStopBitsOptions, isPersonalizable: true),
            Param("connectivity.bridge.uart.rcv_timeout_ms", "rcv_timeout_ms", loc["Schema.BridgeUart.RcvTimeout"], ParameterType.Int64, false, "100", 5, isPersonalizable: true)
        }
    };

    /// <summary>Section 7: Serial Bridge TCP settings.</summary>
    private static TemplateSectionViewModel BuildBridgeTcp(ILocalizationService loc) => new()
    {
        SectionType = SectionType.Connectivity,
        SubsectionName = "bridge_tcp",
        DisplayName = loc["Schema.BridgeTcp"],
        Description = "TCP communication configuration",
        SectionOrder = 7,
        IsRequired = false,
        Parameters =
        {
            Param("connectivity.bridge.tcp.mode", "mode", loc["Schema.BridgeTcp.Mode"], ParameterType.Enum, false, "1", 0, enumOptions: TcpModeOptions, isPersonalizable: true),
            Param("connectivity.bridge.tcp.port", "port", loc["Schema.BridgeTcp.Port"], ParameterType.Int, false, "4059", 1, isPersonalizable: true),
            Param("connectivity.bridge.tcp.rcv_timeout_sec", "rcv_timeout_sec", loc["Schema.BridgeTcp.RcvTimeout"], ParameterType.Int64, false, "60", 2, isPersonalizable: true)
        }
    };

    /// <summary>Section 8: MQTT broker configuration.</summary>
    private static TemplateSectionViewModel BuildMqtt(ILocalizationService loc)
    {
        // Built on every call instead of stored as a static table, because the labels come from
        // the localization service. "1" is TCP and "2" is SSL. The transport default below is "2",
        // and skip_cert_cn_check depends on exactly that value.
        var transportOptions = new[]
        {
            new EnumOption(loc["Schema.Mqtt.TransportTcp"], "1"),
            new EnumOption(loc["Schema.Mqtt.TransportSsl"], "2")
        };

        // The MQTT parameters form a two-step condition chain: skip_cert_cn_check depends on
        // transport being "2", and common_name depends on skip_cert_cn_check being "false". With
        // the defaults ("2" and "false") both conditions hold. The topic parameters use orders
        // 90–94, placing them after orders 0–8. info_topic opens a titled group with a separator,
        // and the other four topics are read-only.
        return new TemplateSectionViewModel
        {
            SectionType = SectionType.Connectivity,
            SubsectionName = "mqtt",
            DisplayName = loc["Schema.Mqtt"],
            Description = "MQTT broker configuration (conditional: enable_mqtt per device)",
            SectionOrder = 8,
            IsRequired = false,
            Parameters =
            {
                Param("connectivity.mqtt.hostname", "hostname", loc["Schema.Mqtt.Hostname"], ParameterType.String, false, "", 0, isPersonalizable: true),
                Param("connectivity.mqtt.transport", "transport", loc["Schema.Mqtt.Transport"], ParameterType.Enum, false, "2", 1, enumOptions: transportOptions, isPersonalizable: true),
                Param("connectivity.mqtt.client_id", "client_id", loc["Schema.Mqtt.ClientId"], ParameterType.String, false, "", 2, isPersonalizable: true),
                Param("connectivity.mqtt.username", "username", loc["Schema.Mqtt.Username"], ParameterType.String, false, "", 3, isPersonalizable: true),
                Param("connectivity.mqtt.password", "password", loc["Schema.Mqtt.Password"], ParameterType.String, false, "", 4, isPersonalizable: true),
                Param("connectivity.mqtt.port", "port", loc["Schema.Mqtt.Port"], ParameterType.Int64, false, "8883", 5, isPersonalizable: true),
                Param("connectivity.mqtt.keepalive", "keepalive", loc["Schema.Mqtt.Keepalive"], ParameterType.Int64, false, "120", 6, isPersonalizable: true),
                Param("connectivity.mqtt.skip_cert_cn_check", "skip_cert_cn_check", loc["Schema.Mqtt.SkipCertCnCheck"], ParameterType.Bool, false, "false", 7, groupSeparatorBefore: true, isPersonalizable: true, dependsOnParameterName: "transport", dependsOnParameterValue: "2", checkboxLabel: loc["Schema.Mqtt.SkipCertCnCheckVerb"]),
                Param("connectivity.mqtt.common_name", "common_name", loc["Schema.Mqtt.CommonName"], ParameterType.String, false, "", 8, isPersonalizable: true, dependsOnParameterName: "skip_cert_cn_check", dependsOnParameterValue: "false"),
                Param("connectivity.mqtt.info_topic", "info_topic", loc["Schema.Mqtt.InfoTopic"], ParameterType.String, false, "", 90, groupSeparatorBefore: true, groupTitle: loc["Schema.Mqtt.TopicsGroup"], isPersonalizable: true),
                Param("connectivity.mqtt.set_conf_topic", "set_conf_topic", loc["Schema.Mqtt.SetConfTopic"], ParameterType.String, false, "", 91, isPersonalizable: true, isReadOnly: true),
                Param("connectivity.mqtt.get_conf_topic", "get_conf_topic", loc["Schema.Mqtt.GetConfTopic"], ParameterType.String, false, "", 92, isPersonalizable: true, isReadOnly: true),
                Param("connectivity.mqtt.ota_topic", "ota_topic", loc["Schema.Mqtt.OtaTopic"], ParameterType.String, false, "", 93, isPersonalizable: true, isReadOnly: true),
                Param("connectivity.mqtt.ota_status_topic", "ota_status_topic", loc["Schema.Mqtt.OtaStatusTopic"], ParameterType.String, false, "", 94, isPersonalizable: true, isReadOnly: true)
            }
        };
    }

    /// <summary>Section 9: Temperature alert configuration.</summary>
    private static TemplateSectionViewModel BuildTempAlertConfig(ILocalizationService loc) => new()
    {
        SectionType = SectionType.Notification,
        SubsectionName = "temp_alert_config",
        DisplayName = loc["Schema.TempAlert"],
        Description = "Temperature alert thresholds (conditional: enable_temp_alert per device)",
        SectionOrder = 9,
        IsRequired = false,
        Parameters =
        {
            Param("notification.temp.temp_alert_threshold_c", "temp_alert_threshold_c", loc["Schema.TempAlert.Threshold"], ParameterType.Int, false, "65", 0, isPersonalizable: true),
            Param("notification.temp.temp_alert_hysteresis_c", "temp_alert_hysteresis_c", loc["Schema.TempAlert.Hysteresis"], ParameterType.Int, false, "5", 1, isPersonalizable: true),
            Param("notification.temp.sample_period_sec", "sample_period_sec", loc["Schema.TempAlert.SamplePeriod"], ParameterType.Int, false, "60", 2, isPersonalizable: true)
        }
    };

    /// <summary>Section 10: Switch/dry contact alert configuration.</summary>
    private static TemplateSectionViewModel BuildSwitchAlertConfig(ILocalizationService loc) => new()
    {
        SectionType = SectionType.Notification,
        SubsectionName = "switch_alert_config",
        DisplayName = loc["Schema.SwitchAlert"],
        Description = "Switch/dry contact alert configuration (conditional: enable_switch_alert per device)",
        SectionOrder = 10,
        IsRequired = false,
        Parameters =
        {
            Param("notification.switch.switch_alert_state", "switch_alert_state", loc["Schema.SwitchAlert.State"], ParameterType.Enum, false, "0", 0, enumOptions: SwitchAlertStateOptions, isPersonalizable: true)
        }
    };

    /// <summary>
    /// Single factory for every parameter. The seven positional arguments are always supplied,
    /// while the named optional ones keep their defaults unless a builder overrides them, e.g. only
    /// MQTT entries pass dependsOn values or a checkbox label. Bounds are passed as strings, not
    /// numbers.
    /// </summary>
    private static ParameterViewModel Param(
        string jsonPath,
        string parameterName,
        string displayName,
        ParameterType parameterType,
        bool isRequired,
        string defaultValue,
        int order,
        bool groupSeparatorBefore = false,
        string? groupTitle = null,
        IReadOnlyList<EnumOption>? enumOptions = null,
        bool isCustomApn = false,
        bool isPersonalizable = false,
        string? dependsOnParameterName = null,
        string? dependsOnParameterValue = null,
        bool isLabelHidden = false,
        string? checkboxLabel = null,
        string? minValue = null,
        string? maxValue = null,
        bool isReadOnly = false)
    {
        // The initializer sets everything except MinValue, MaxValue and IsReadOnly, which are
        // assigned in the statements that follow.
        var vm = new ParameterViewModel
        {
            JsonPath = jsonPath,
            ParameterName = parameterName,
            DisplayName = displayName,
            ParameterType = parameterType,
            IsRequired = isRequired,
            IsPersonalizable = isPersonalizable,
            ParameterOrder = order,
            GroupSeparatorBefore = groupSeparatorBefore,
            GroupTitle = groupTitle,
            EnumOptions = enumOptions,
            IsCustomApn = isCustomApn,
            DefaultValue = defaultValue,
            DependsOnParameterName = dependsOnParameterName,
            DependsOnParameterValue = dependsOnParameterValue,
            IsLabelHidden = isLabelHidden,
            CheckboxLabel = checkboxLabel
        };
        // A missing bound becomes an empty string rather than null. For example,
        // sync_interval_hours ends with MinValue "" and MaxValue "12", and max_runtime_hours with
        // "0" and "48". All other parameters get "" for both.
        vm.MinValue = minValue ?? string.Empty;
        vm.MaxValue = maxValue ?? string.Empty;
        // Only the MQTT set_conf_topic, get_conf_topic, ota_topic and ota_status_topic parameters
        // pass true here.
        vm.IsReadOnly = isReadOnly;
        // Called after DefaultValue and EnumOptions are assigned, so it sees both. It runs for
        // every parameter, including non-enum ones whose EnumOptions is null.
        vm.SyncEnumFromDefault();

        // The type-specific option properties are set only for Enum parameters. The apn_context
        // context_type and apn parameters are Enum but match no branch below, so they carry only
        // their general EnumOptions.
        if (parameterType == ParameterType.Enum)
        {
            // The first matching branch wins. auth_method is matched by path suffix, and every
            // other branch by exact path. MQTT transport receives the caller-supplied localized
            // list rather than a static table, while the other branches attach the same static
            // array that their builder already passed as enumOptions.
            if (jsonPath.EndsWith(".auth_method"))
                vm.AuthEnumOptions = AuthMethodOptions;
            else if (jsonPath == "connectivity.bridge.uart.port")
                vm.UartEnumOptions = UartModeOptions;
            else if (jsonPath == "connectivity.bridge.uart.baud_rate")
                vm.UartEnumOptions = UartBaudRateOptions;
            else if (jsonPath == "connectivity.bridge.uart.data_bits")
                vm.UartEnumOptions = UartDataBitsOptions;
            else if (jsonPath == "connectivity.bridge.uart.parity")
                vm.UartEnumOptions = UartParityOptions;
            else if (jsonPath == "connectivity.bridge.uart.stop_bits")
                vm.UartEnumOptions = UartStopBitsOptions;
            else if (jsonPath == "connectivity.bridge.tcp.mode")
                vm.TcpEnumOptions = TcpModeOptions;
            else if (jsonPath == "connectivity.mqtt.transport")
                vm.MqttEnumOptions = enumOptions;
            else if (jsonPath == "notification.switch.switch_alert_state")
                vm.SwitchAlertStateOptions = SwitchAlertStateOptions;
        }

        // The returned view model is added to the calling section's Parameters collection by the
        // builder's initializer.
        return vm;
    }
}
