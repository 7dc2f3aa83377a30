/*
 * Queues import log entries on the injected EF Core context and writes them to the database only
 * when SaveChangesAsync is called separately.
 */
using ZendaVo.Core.Entities;
using ZendaVo.Core.Interfaces.Repositories;
using ZendaVo.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace ZendaVo.Infrastructure.Repositories;

/// <summary>
/// Stores the import logs.
/// </summary>
public class ImportLogRepository : IImportLogRepository
{
    private readonly AppDbContext _context;

    public ImportLogRepository(AppDbContext context)
    {
        _context = context;
    }

    public async Task AddAsync(ImportLog log, CancellationToken ct = default)
    {
        await _context.ImportLogs.AddAsync(log, ct);
    }

    public Task SaveChangesAsync(CancellationToken ct = default)
    {
        // Commits every pending change tracked by the shared context, not only import logs.
        return _context.SaveChangesAsync(ct);
    }
}
