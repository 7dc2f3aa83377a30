/*
 * Seeds a default set of configuration templates, but only when the template table is empty, so
 * existing data is never touched. SeedAsync walks eight model definitions and builds one template
 * for each. Every template gets the same ten sections from the section builders, and only the UART
 * section takes values from its definition. All new entities are tracked on the one injected
 * AppDbContext and written with a single save at the end.
 */
using ZendaVo.Core.Entities;
using ZendaVo.Core.Enums;
using ZendaVo.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace ZendaVo.Infrastructure.Data;

/// <summary>
/// Auto-seeds 8 default configuration templates when the database has no templates.
/// Never overwrites existing templates.
/// </summary>
public class DefaultTemplateSeeder
{
    /// <summary>
    /// The context that receives the new template graphs and saves them. Its lifetime is owned by
    /// whoever constructs the seeder.
    /// </summary>
    private readonly AppDbContext _db;

    public DefaultTemplateSeeder(AppDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// If even one template exists, the method returns before building anything, so it adds nothing
    /// to a partly filled table. Otherwise it adds 8 templates with 10 sections each, which is 80
    /// sections and 45 parameters per template.
    /// </summary>
    public async Task SeedAsync(CancellationToken ct = default)
    {
        // Only seed if no templates exist yet
        if (await _db.Set<ConfigurationTemplate>().AnyAsync(ct)) return;

        // Reading the clock once gives every template the same CreatedAt and UpdatedAt value, and
        // each template's two stamps are equal.
        var now = DateTime.UtcNow;

        foreach (var def in TemplateDefinitions())
        {
            // Each seeded template starts at Version 1, is active, and has CreatedBy set to the
            // fixed value 1.
            var template = new ConfigurationTemplate
            {
                TemplateName = def.Name,
                Description = def.Description,
                Version = 1,
                CreatedBy = 1,
                CreatedAt = now,
                UpdatedAt = now,
                IsActive = true
            };

            // Sections go into the template's Sections collection instead of their own set. Adding
            // the template therefore tracks the sections and their parameters as one graph.
            foreach (var section in BuildAllSections(def))
                template.Sections.Add(section);

            // This call only tracks the template graph. Nothing reaches the database until the
            // save after the loop.
            _db.Set<ConfigurationTemplate>().Add(template);
        }

        // A single save writes all the tracked templates, sections and parameters together. It is
        // skipped entirely when the early return fires.
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// The 8 default template definitions, one per supported meter model.
    /// </summary>
    private static IEnumerable<TemplateDef> TemplateDefinitions()
    {
        // The last three strings of each entry go straight into BuildBridgeUart as the defaults
        // for port, data_bits and parity. For example, ISKRA MT174 gets "1", "2", "2", while the
        // other seven entries use "3" for data bits and "0" for parity.
        return new[]
        {
            new TemplateDef("Microstar D2000", "RJ45-1 · RS485 · 9600,8N1", "1", "3", "0"),
            new TemplateDef("Microstar P2000-D RS485", "RJ45-2 · RS485 · 9600,8N1", "1", "3", "0"),
            new TemplateDef("Microstar P2000-D RS232 Port2", "RJ45-2 · RS232 · 9600,8N1", "0", "3", "0"),
            new TemplateDef("Microstar P2000-D RS232 Port1", "RJ45-1 · RS232 · 9600,8N1", "0", "3", "0"),
            new TemplateDef("ISKRA MT174", "Pin 27→A, 29→B · RS485 · 9600,7E1", "1", "2", "2"),
            new TemplateDef("ITRON ACE600", "RS232 · 9600,8N1", "0", "3", "0"),
            new TemplateDef("ELSTER Type A1830", "DB9-RS232 · 9600,8N1", "0", "3", "0"),
            new TemplateDef("Landys+Gyr ZMG405", "RJ12-RS232 · 9600,8N1", "0", "3", "0"),
        };
    }

    /// <summary>
    /// Holds the per-model data: a name and description for the template, and the three UART
    /// defaults passed on as raw strings.
    /// </summary>
    private record TemplateDef(
        string Name, string Description,
        string UartPort, string UartDataBits, string UartParity);

    /// <summary>
    /// Builds all 10 sections for a template, using UART values from TemplateDef.
    /// </summary>
    private static IEnumerable<TemplateSection> BuildAllSections(TemplateDef def)
    {
        // The ten sections are built fresh for every call, so no TemplateSection or parameter
        // instance is shared between templates. Array position does not set ordering; each builder
        // passes its own SectionOrder, 0 through 9.
        return new[]
        {
            BuildRtc(),
            BuildIcmp(),
            BuildRuntime(),
            BuildApnContext(),
            BuildVpn(),
            BuildBridgeUart(def.UartPort, def.UartDataBits, def.UartParity),
            BuildBridgeTcp(),
            BuildMqtt(),
            BuildTempAlert(),
            BuildSwitchAlert(),
        };
    }

    // ==================== SECTION BUILDERS ====================

    private static TemplateSection BuildRtc() =>
        Section(SectionType.System, "rtc", "Real Time Clock / NTP synchronization", 0, true,
            P("system.rtc.ntp_server", "ntp_server", "Servidor NTP", ParameterType.String, true, "pool.ntp.org", 0),
            P("system.rtc.ntp_port", "ntp_port", "Puerto NTP", ParameterType.Int, false, "123", 1),
            P("system.rtc.sync_interval_hours", "sync_interval_hours", "Intervalo de sincronización", ParameterType.Int, false, "12", 2, false, null, "12"));

    /// <summary>
    /// Each builder passes a section type, a subsection name, a description, a SectionOrder and a
    /// required flag, followed by its parameters. The RTC section above caps sync_interval_hours
    /// with a max of "12" and no min. Only the rtc and icmp sections are marked required.
    /// </summary>
    private static TemplateSection BuildIcmp() =>
        Section(SectionType.System, "icmp", "ICMP connectivity check (ping)", 1, true,
            P("system.icmp.server", "server", "Servidor ICMP", ParameterType.String, true, "8.8.8.8", 0),
            P("system.icmp.count", "count", "Cantidad de pings", ParameterType.Int, false, "4", 1),
            P("system.icmp.interval", "interval", "Intervalo (ms)", ParameterType.Long, false, "1000", 2),
            P("system.icmp.timeout", "timeout", "Timeout (ms)", ParameterType.Long, false, "5000", 3));

    /// <summary>
    /// The one parameter is personalizable and bounded from "0" to "48", with a default of "24"
    /// that falls inside that range.
    /// </summary>
    private static TemplateSection BuildRuntime() =>
        Section(SectionType.System, "runtime", "Runtime configuration", 2, false,
            P("system.runtime.max_runtime_hours", "max_runtime_hours", "Horas máximas de operación", ParameterType.Long, false, "24", 0, true, "0", "48"));

    /// <summary>
    /// The apn, user and password parameters default to empty strings.
    /// </summary>
    private static TemplateSection BuildApnContext() =>
        Section(SectionType.Connectivity, "apn_context", "LTE/4G APN connection settings", 3, false,
            P("connectivity.LTE.apn_context.context_type", "context_type", "Tipo de contexto", ParameterType.Select, false, "1", 0),
            P("connectivity.LTE.apn_context.apn", "apn", "APN", ParameterType.Select, false, "", 1),
            P("connectivity.LTE.apn_context.user", "user", "Usuario", ParameterType.String, false, "", 2),
            P("connectivity.LTE.apn_context.password", "password", "Contraseña", ParameterType.String, false, "", 3),
            P("connectivity.LTE.apn_context.auth_method", "auth_method", "Método de auth.", ParameterType.Select, false, "0", 4));

    /// <summary>
    /// Address, netmask and keepalive pass true for the personal flag, so they are the
    /// personalizable fields. Endpoint and port are not.
    /// </summary>
    private static TemplateSection BuildVpn() =>
        Section(SectionType.Connectivity, "vpn", "WireGuard VPN tunnel defaults (conditional: enable_vpn per device)", 4, false,
            P("connectivity.vpn.address", "address", "Dirección VPN", ParameterType.String, false, "", 0, true),
            P("connectivity.vpn.netmask", "netmask", "Máscara", ParameterType.String, false, "", 1, true),
            P("connectivity.vpn.endpoint", "endpoint", "Endpoint", ParameterType.String, false, "", 2),
            P("connectivity.vpn.port", "port", "Puerto", ParameterType.Int, false, "51820", 3),
            P("connectivity.vpn.keepalive", "keepalive", "Keepalive (s)", ParameterType.Int, false, "25", 4, true));

    /// <summary>
    /// Port, data_bits and parity come from the caller's definition, while baud rate, stop bits and
    /// receive timeout are the same for every template.
    /// </summary>
    private static TemplateSection BuildBridgeUart(string port, string dataBits, string parity) =>
        Section(SectionType.Connectivity, "bridge_uart", "UART/RS232/RS485 serial port configuration", 5, false,
            P("connectivity.bridge.uart.port", "port", "Modo UART", ParameterType.Select, false, port, 0),
            P("connectivity.bridge.uart.baud_rate", "baud_rate", "Velocidad", ParameterType.Select, false, "9600", 1),
            P("connectivity.bridge.uart.data_bits", "data_bits", "Bits de datos", ParameterType.Select, false, dataBits, 2),
            P("connectivity.bridge.uart.parity", "parity", "Paridad", ParameterType.Select, false, parity, 3),
            P("connectivity.bridge.uart.stop_bits", "stop_bits", "Bits de parada", ParameterType.Select, false, "1", 4),
            P("connectivity.bridge.uart.rcv_timeout_ms", "rcv_timeout_ms", "Timeout RX (ms)", ParameterType.Long, false, "1000", 5));

    /// <summary>
    /// Every template gets these TCP defaults unchanged.
    /// </summary>
    private static TemplateSection BuildBridgeTcp() =>
        Section(SectionType.Connectivity, "bridge_tcp", "TCP communication configuration", 6, false,
            P("connectivity.bridge.tcp.mode", "mode", "Modo TCP", ParameterType.Select, false, "1", 0),
            P("connectivity.bridge.tcp.port", "port", "Puerto TCP", ParameterType.Int, false, "4059", 1),
            P("connectivity.bridge.tcp.rcv_timeout_sec", "rcv_timeout_sec", "Timeout RX (s)", ParameterType.Long, false, "60", 2));

    /// <summary>
    /// The five topic parameters use orders 90 to 94, which places them after the connection fields
    /// ordered 0 to 8. They are also the personalizable ones in this section.
    /// </summary>
    private static TemplateSection BuildMqtt() =>
        Section(SectionType.Connectivity, "mqtt", "MQTT broker configuration (conditional: enable_mqtt per device)", 7, false,
            P("connectivity.mqtt.hostname", "hostname", "Hostname", ParameterType.String, false, "", 0),
            P("connectivity.mqtt.transport", "transport", "Transporte", ParameterType.Select, false, "2", 1),
            P("connectivity.mqtt.client_id", "client_id", "Client ID", ParameterType.String, false, "", 2),
            P("connectivity.mqtt.username", "username", "Usuario", ParameterType.String, false, "", 3),
            P("connectivity.mqtt.password", "password", "Contraseña", ParameterType.String, false, "", 4),
            P("connectivity.mqtt.port", "port", "Puerto", ParameterType.Long, false, "8883", 5),
            P("connectivity.mqtt.keepalive", "keepalive", "Keepalive (s)", ParameterType.Long, false, "120", 6),
            P("connectivity.mqtt.skip_cert_cn_check", "skip_cert_cn_check", "Omitir CN check", ParameterType.Bool, false, "false", 7),
            P("connectivity.mqtt.common_name", "common_name", "Common Name", ParameterType.String, false, "", 8),
            P("connectivity.mqtt.info_topic", "info_topic", "Info topic", ParameterType.String, false, "", 90, true),
            P("connectivity.mqtt.set_conf_topic", "set_conf_topic", "Set conf topic", ParameterType.String, false, "", 91, true),
            P("connectivity.mqtt.get_conf_topic", "get_conf_topic", "Get conf topic", ParameterType.String, false, "", 92, true),
            P("connectivity.mqtt.ota_topic", "ota_topic", "OTA topic", ParameterType.String, false, "", 93, true),
            P("connectivity.mqtt.ota_status_topic", "ota_status_topic", "OTA status topic", ParameterType.String, false, "", 94, true));

    /// <summary>
    /// The threshold, hysteresis and sample period are stored as strings, like every other default.
    /// </summary>
    private static TemplateSection BuildTempAlert() =>
        Section(SectionType.Notification, "temp_alert_config", "Temperature alert thresholds (conditional: enable_temp_alert per device)", 8, false,
            P("notification.temp.temp_alert_threshold_c", "temp_alert_threshold_c", "Umbral (°C)", ParameterType.Int, false, "65", 0),
            P("notification.temp.temp_alert_hysteresis_c", "temp_alert_hysteresis_c", "Histéresis (°C)", ParameterType.Int, false, "5", 1),
            P("notification.temp.sample_period_sec", "sample_period_sec", "Muestreo (s)", ParameterType.Int, false, "60", 2));

    /// <summary>
    /// This is a single-parameter section and the last in order, at 9.
    /// </summary>
    private static TemplateSection BuildSwitchAlert() =>
        Section(SectionType.Notification, "switch_alert_config", "Switch/dry contact alert configuration (conditional: enable_switch_alert per device)", 9, false,
            P("notification.switch.switch_alert_state", "switch_alert_state", "Estado activo", ParameterType.Select, false, "0", 0));

    // ==================== HELPERS ====================

    private static TemplateSection Section(
        SectionType type, string subsection, string desc, int order, bool isRequired,
        params TemplateSectionParameter[] parameters)
    {
        // The section's ParameterOrder values come from the caller as given and are not checked
        // for gaps or duplicates here.
        var s = new TemplateSection
        {
            SectionType = type,
            SubsectionName = subsection,
            Description = desc,
            SectionOrder = order,
            IsRequired = isRequired
        };
        // Parameters are attached in argument order through the section's collection, so they are
        // saved with the section.
        foreach (var p in parameters) s.Parameters.Add(p);
        return s;
    }

    /// <summary>
    /// Builds one parameter from positional arguments. It is personalizable only when personal is
    /// passed as true, and it has no min or max unless they are supplied. Every parameter gets an
    /// empty Description.
    /// </summary>
    private static TemplateSectionParameter P(
        string path, string name, string display, ParameterType type,
        bool isRequired, string defaultValue, int order, bool personal = false,
        string? minV = null, string? maxV = null)
    {
        return new TemplateSectionParameter
        {
            JsonPath = path,
            ParameterName = name,
            DisplayName = display,
            ParameterType = type,
            IsRequired = isRequired,
            IsPersonalizable = personal,
            DefaultValue = defaultValue,
            MinValue = minV,
            MaxValue = maxV,
            ParameterOrder = order,
            Description = string.Empty
        };
    }
}
