using Microsoft.EntityFrameworkCore;
using ZendaVo.Core.Entities;
using ZendaVo.Core.Enums;

namespace ZendaVo.Infrastructure.Data;

public class AppDbContext : DbContext
{
    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options) { }

    public DbSet<User> Users => Set<User>();
    public DbSet<ConfigurationTemplate> ConfigurationTemplates => Set<ConfigurationTemplate>();
    public DbSet<TemplateSection> TemplateSections => Set<TemplateSection>();
    public DbSet<TemplateSectionParameter> TemplateSectionParameters => Set<TemplateSectionParameter>();
    public DbSet<Device> Devices => Set<Device>();
    public DbSet<ConfigurationJob> ConfigurationJobs => Set<ConfigurationJob>();
    public DbSet<ImportLog> ImportLogs => Set<ImportLog>();
    public DbSet<ApplicationSettings> ApplicationSettings => Set<ApplicationSettings>();

    protected override void OnModelCreating(ModelBuilder b)
    {
        // The unique index makes a duplicate username fail on save.
        b.Entity<User>().HasIndex(u => u.Username).IsUnique();
        // The first administrator; "--reset-admin" restores this password (Admin1234!).
        b.Entity<User>().HasData(new User
        {
            Id = 1, Username = "admin", Email = "admin@localhost", Role = UserRole.Admin, IsActive = true,
            PasswordHash = "$2a$11$owTjAVcuyClC2mSGlbnzw.1Dr0ad2TtCoOVcpLooAHhpzYZa7tg8y",
            CreatedAt = new DateTime(2026, 2, 25, 0, 0, 0, DateTimeKind.Utc),
            UpdatedAt = new DateTime(2026, 2, 25, 0, 0, 0, DateTimeKind.Utc)
        });

        // The unique name here backs up what NameExistsAsync checks.
        b.Entity<ConfigurationTemplate>().HasIndex(t => t.TemplateName).IsUnique();
        // Sections have no link back, only TemplateId. Deleting a template removes its sections
        // and then their parameters.
        b.Entity<ConfigurationTemplate>().HasMany(t => t.Sections).WithOne()
            .HasForeignKey(s => s.TemplateId).OnDelete(DeleteBehavior.Cascade);
        b.Entity<TemplateSection>().HasMany(s => s.Parameters).WithOne()
            .HasForeignKey(p => p.SectionId).OnDelete(DeleteBehavior.Cascade);

        // Speeds up lookups by name without making names unique.
        b.Entity<Device>().HasIndex(d => d.DeviceName);
        // Restrict keeps a template that has jobs, while the Device cascade removes a device's
        // jobs with it.
        b.Entity<ConfigurationJob>().HasOne<ConfigurationTemplate>().WithMany()
            .HasForeignKey(j => j.TemplateId).OnDelete(DeleteBehavior.Restrict);
        b.Entity<ConfigurationJob>().HasOne<Device>().WithMany()
            .HasForeignKey(j => j.DeviceId).OnDelete(DeleteBehavior.Cascade);

        // At most one row per setting key.
        b.Entity<ApplicationSettings>().HasIndex(s => s.SettingKey).IsUnique();
    }
}
