namespace ZendaVo.Core.Enums;

/// <summary>ReadOnly is the default; each role includes the rights of those below it.</summary>
public enum UserRole { ReadOnly = 0, Supervisor = 1, Admin = 2 }

/// <summary>Each second name is an alias of the first, so both spellings mean one type.</summary>
public enum ParameterType
{
    String = 0,
    Integer = 1, Int = Integer,
    Long = 2, Int64 = Long,
    Boolean = 3, Bool = Boolean,
    Double = 4, Float = Double,
    Enum = 5, Select = Enum
}

public enum SectionType { System = 0, BasicConfiguration = System, Connectivity = 1, Notification = 2 }

public enum ValidationSeverity { Error = 0, Warning = 1 }

public enum JobStatus { Pending = 0, Completed = 1, Failed = 2 }

public enum ImportType { Full = 0 }
