using Microsoft.EntityFrameworkCore;
using ZendaVo.Core.Entities;
using ZendaVo.Core.Interfaces.Repositories;
using ZendaVo.Infrastructure.Data;

namespace ZendaVo.Infrastructure.Repositories;

public class UserRepository : IUserRepository
{
    private readonly AppDbContext _context;
    public UserRepository(AppDbContext context) => _context = context;

    public Task<User?> GetByIdAsync(int id, CancellationToken ct = default)
        => _context.Users.FirstOrDefaultAsync(u => u.Id == id, ct);

    public Task<User?> GetByUsernameAsync(string username, CancellationToken ct = default)
        => _context.Users.FirstOrDefaultAsync(u => u.Username == username, ct);

    public async Task<IReadOnlyList<User>> GetAllAsync(CancellationToken ct = default)
        => await _context.Users.OrderBy(u => u.Id).ToListAsync(ct);

    public async Task UpdateAsync(User user, CancellationToken ct = default)
    {
        _context.Users.Update(user);
        try
        {
            await _context.SaveChangesAsync(ct);
        }
        catch (DbUpdateException)
        {
            // The refused change is dropped, so later saves of the shared context do not repeat it.
            await _context.Entry(user).ReloadAsync(ct);
            throw;
        }
    }

    public Task SaveChangesAsync(CancellationToken ct = default) => _context.SaveChangesAsync(ct);
}

public class TemplateRepository : ITemplateRepository
{
    private readonly AppDbContext _context;
    public TemplateRepository(AppDbContext context) => _context = context;

    private IQueryable<ConfigurationTemplate> WithSections
        => _context.ConfigurationTemplates.Include(t => t.Sections).ThenInclude(s => s.Parameters);

    public Task<ConfigurationTemplate?> GetByIdAsync(int id, CancellationToken ct = default)
        => _context.ConfigurationTemplates.FirstOrDefaultAsync(t => t.Id == id, ct);

    public Task<ConfigurationTemplate?> GetWithSectionsAsync(int id, CancellationToken ct = default)
        => WithSections.FirstOrDefaultAsync(t => t.Id == id, ct);

    public async Task<IReadOnlyList<ConfigurationTemplate>> GetActiveAsync(CancellationToken ct = default)
        => await WithSections.Where(t => t.IsActive).OrderBy(t => t.TemplateName).ToListAsync(ct);

    public Task<bool> NameExistsAsync(string name, int? excludeId, CancellationToken ct = default)
        => _context.ConfigurationTemplates.AnyAsync(t => t.TemplateName == name && t.Id != excludeId, ct);

    public Task<bool> HasJobsAsync(int templateId, CancellationToken ct = default)
        => _context.ConfigurationJobs.AnyAsync(j => j.TemplateId == templateId, ct);

    public async Task AddAsync(ConfigurationTemplate template, CancellationToken ct = default)
        => await _context.ConfigurationTemplates.AddAsync(template, ct);

    public Task DeleteAsync(ConfigurationTemplate template, CancellationToken ct = default)
    {
        _context.ConfigurationTemplates.Remove(template);
        return Task.CompletedTask;
    }

    public Task SaveChangesAsync(CancellationToken ct = default) => _context.SaveChangesAsync(ct);
}

public class DeviceRepository : IDeviceRepository
{
    private readonly AppDbContext _context;
    public DeviceRepository(AppDbContext context) => _context = context;

    public async Task<IReadOnlyList<Device>> GetAllAsync(CancellationToken ct = default)
        => await _context.Devices.OrderBy(d => d.DeviceName).ToListAsync(ct);

    public Task<Device?> GetByIdAsync(int id, CancellationToken ct = default)
        => _context.Devices.FirstOrDefaultAsync(d => d.Id == id, ct);

    public Task<Device?> GetByDeviceIdAsync(string deviceId, CancellationToken ct = default)
        => _context.Devices.FirstOrDefaultAsync(d => d.DeviceId == deviceId, ct);

    /// <summary>The newest device of that name wins when several share it.</summary>
    public Task<Device?> GetByNameAsync(string name, CancellationToken ct = default)
        => _context.Devices.OrderByDescending(d => d.Id).FirstOrDefaultAsync(d => d.DeviceName == name, ct);

    public async Task AddAsync(Device device, CancellationToken ct = default)
        => await _context.Devices.AddAsync(device, ct);

    public Task AddRangeAsync(IEnumerable<Device> devices, CancellationToken ct = default)
        => _context.Devices.AddRangeAsync(devices, ct);

    public Task DeleteAsync(Device device, CancellationToken ct = default)
    {
        _context.Devices.Remove(device);
        return Task.CompletedTask;
    }

    public Task SaveChangesAsync(CancellationToken ct = default) => _context.SaveChangesAsync(ct);
}

public class JobRepository : IJobRepository
{
    private readonly AppDbContext _context;
    public JobRepository(AppDbContext context) => _context = context;

    public async Task AddAsync(ConfigurationJob job, CancellationToken ct = default)
        => await _context.ConfigurationJobs.AddAsync(job, ct);

    public Task SaveChangesAsync(CancellationToken ct = default) => _context.SaveChangesAsync(ct);
}
