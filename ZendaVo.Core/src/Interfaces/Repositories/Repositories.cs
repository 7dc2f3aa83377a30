using ZendaVo.Core.Entities;

namespace ZendaVo.Core.Interfaces.Repositories;

public interface IUserRepository
{
    Task<User?> GetByIdAsync(int id, CancellationToken ct = default);
    Task<User?> GetByUsernameAsync(string username, CancellationToken ct = default);
    Task<IReadOnlyList<User>> GetAllAsync(CancellationToken ct = default);
    /// <summary>Writes the user's changes at once.</summary>
    Task UpdateAsync(User user, CancellationToken ct = default);
    Task SaveChangesAsync(CancellationToken ct = default);
}

public interface ITemplateRepository
{
    Task<ConfigurationTemplate?> GetByIdAsync(int id, CancellationToken ct = default);
    Task<ConfigurationTemplate?> GetWithSectionsAsync(int id, CancellationToken ct = default);
    /// <summary>Active templates with their sections and parameters.</summary>
    Task<IReadOnlyList<ConfigurationTemplate>> GetActiveAsync(CancellationToken ct = default);
    /// <summary>
    /// excludeId skips one template so a rename can keep its own name; null checks them all.
    /// </summary>
    Task<bool> NameExistsAsync(string name, int? excludeId, CancellationToken ct = default);
    /// <summary>
    /// The job foreign key is Restrict, so deleting a template that has jobs fails in the database.
    /// </summary>
    Task<bool> HasJobsAsync(int templateId, CancellationToken ct = default);
    Task AddAsync(ConfigurationTemplate template, CancellationToken ct = default);
    Task DeleteAsync(ConfigurationTemplate template, CancellationToken ct = default);
    Task SaveChangesAsync(CancellationToken ct = default);
}

public interface IDeviceRepository
{
    Task<IReadOnlyList<Device>> GetAllAsync(CancellationToken ct = default);
    Task<Device?> GetByIdAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// Looks up the string DeviceId, not the integer key.
    /// </summary>
    Task<Device?> GetByDeviceIdAsync(string deviceId, CancellationToken ct = default);
    /// <summary>
    /// DeviceName is not unique, so several devices may share the name looked up here.
    /// </summary>
    Task<Device?> GetByNameAsync(string name, CancellationToken ct = default);
    Task AddAsync(Device device, CancellationToken ct = default);
    Task AddRangeAsync(IEnumerable<Device> devices, CancellationToken ct = default);
    Task DeleteAsync(Device device, CancellationToken ct = default);
    Task SaveChangesAsync(CancellationToken ct = default);
}

public interface IJobRepository
{
    Task AddAsync(ConfigurationJob job, CancellationToken ct = default);
    Task SaveChangesAsync(CancellationToken ct = default);
}

public interface IImportLogRepository
{
    Task AddAsync(ImportLog log, CancellationToken ct = default);
    Task SaveChangesAsync(CancellationToken ct = default);
}
