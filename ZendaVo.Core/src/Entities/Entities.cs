using ZendaVo.Core.Enums;

namespace ZendaVo.Core.Entities;

/// <summary>
/// Username is unique by index, and the seeded "admin" row already holds that name.
/// </summary>
public class User
{
    public int Id { get; set; }
    public string Username { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;
    public UserRole Role { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public class ConfigurationTemplate
{
    public int Id { get; set; }
    public string TemplateName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// New templates start at version 1.
    /// </summary>
    public int Version { get; set; } = 1;
    public int CreatedBy { get; set; }
    public int? UpdatedBy { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public bool IsActive { get; set; } = true;
    public ICollection<TemplateSection> Sections { get; set; } = new List<TemplateSection>();
}

public class TemplateSection
{
    public int Id { get; set; }
    /// <summary>
    /// Deleting the template cascades to its sections.
    /// </summary>
    public int TemplateId { get; set; }
    public SectionType SectionType { get; set; }
    public string SubsectionName { get; set; } = string.Empty;
    public string? Description { get; set; }
    public int SectionOrder { get; set; }
    public bool IsRequired { get; set; }
    public ICollection<TemplateSectionParameter> Parameters { get; set; } = new List<TemplateSectionParameter>();
}

public class TemplateSectionParameter
{
    public int Id { get; set; }
    /// <summary>
    /// Deleting the section cascades to its parameters.
    /// </summary>
    public int SectionId { get; set; }
    public string JsonPath { get; set; } = string.Empty;
    public string ParameterName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public ParameterType ParameterType { get; set; }
    public bool IsRequired { get; set; }
    public bool IsPersonalizable { get; set; }
    public string? DefaultValue { get; set; }
    /// <summary>
    /// Limits and allowed values are stored as text whatever ParameterType is, so readers must
    /// convert them.
    /// </summary>
    public string? MinValue { get; set; }
    public string? MaxValue { get; set; }
    public string? AllowedValues { get; set; }
    public string? ValidationRegex { get; set; }
    public string? Description { get; set; }
    public int ParameterOrder { get; set; }
}

public class Device
{
    public int Id { get; set; }
    /// <summary>
    /// A string code, separate from the integer Id that jobs refer to.
    /// </summary>
    public string DeviceId { get; set; } = string.Empty;
    /// <summary>
    /// Indexed but not unique, so names can repeat.
    /// </summary>
    public string DeviceName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public long Number { get; set; }
    public string Location { get; set; } = string.Empty;
    public string PortLabel { get; set; } = string.Empty;
    public bool EnableLastGasp { get; set; }
    public bool EnableTempAlert { get; set; }
    public bool EnableSwitchAlert { get; set; }
    public bool EnableVpn { get; set; }
    public bool EnableMqtt { get; set; }
    /// <summary>Secret behind the backup zip password, created on the first backup.</summary>
    public byte[]? ZipSeed { get; set; }
    public bool HasBackup { get; set; }
    public bool BackupIncludesCerts { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>
/// Deleting the device deletes its jobs, while a template that still has jobs cannot be deleted.
/// </summary>
public class ConfigurationJob
{
    public int Id { get; set; }
    /// <summary>
    /// Points to Device.Id, not to the string Device.DeviceId.
    /// </summary>
    public int DeviceId { get; set; }
    public int TemplateId { get; set; }
    /// <summary>
    /// No foreign key ties this to Users.
    /// </summary>
    public int UserId { get; set; }
    public JobStatus Status { get; set; }
    public string? GeneratedJsonPath { get; set; }
    public string? GeneratedJsonContent { get; set; }
    public DateTime? GeneratedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public string? ErrorMessage { get; set; }
}

public class ImportLog
{
    public int Id { get; set; }
    public DateTime ImportedAt { get; set; }
    public string FileName { get; set; } = string.Empty;
    public int TotalRecords { get; set; }
    public int SuccessCount { get; set; }
    public int ErrorCount { get; set; }
    public ImportType ImportType { get; set; }
    public string? Details { get; set; }
    public int UserId { get; set; }
}

public class ApplicationSettings
{
    public int Id { get; set; }
    /// <summary>
    /// One row per key; a duplicate key fails on the unique index.
    /// </summary>
    public string SettingKey { get; set; } = string.Empty;
    public string? SettingValue { get; set; }
    public DateTime UpdatedAt { get; set; }
}
