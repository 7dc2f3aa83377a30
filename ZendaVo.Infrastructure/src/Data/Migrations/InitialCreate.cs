using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using System;
#nullable disable

namespace ZendaVo.Infrastructure.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260225185838_InitialCreate")]
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Tables with no foreign keys come first so that later tables can reference them.
            migrationBuilder.CreateTable(
                name: "ApplicationSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SettingKey = table.Column<string>(type: "TEXT", nullable: false),
                    SettingValue = table.Column<string>(type: "TEXT", nullable: true),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // SettingKey's uniqueness comes from the index created after all tables.
                    table.PrimaryKey("PK_ApplicationSettings", x => x.Id);
                });

            // Version has no database default; the 1 comes from the entity initializer when rows
            // are added through EF.
            migrationBuilder.CreateTable(
                name: "ConfigurationTemplates",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    TemplateName = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: false),
                    Version = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedBy = table.Column<int>(type: "INTEGER", nullable: false),
                    UpdatedBy = table.Column<int>(type: "INTEGER", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ConfigurationTemplates", x => x.Id);
                });

            // SQLite stores the flags as INTEGER 0 or 1 and the dates as TEXT. ZipSeed is the only
            // nullable column and stays null until the first backup.
            migrationBuilder.CreateTable(
                name: "Devices",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DeviceId = table.Column<string>(type: "TEXT", nullable: false),
                    DeviceName = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: false),
                    Number = table.Column<long>(type: "INTEGER", nullable: false),
                    Location = table.Column<string>(type: "TEXT", nullable: false),
                    PortLabel = table.Column<string>(type: "TEXT", nullable: false),
                    EnableLastGasp = table.Column<bool>(type: "INTEGER", nullable: false),
                    EnableTempAlert = table.Column<bool>(type: "INTEGER", nullable: false),
                    EnableSwitchAlert = table.Column<bool>(type: "INTEGER", nullable: false),
                    EnableVpn = table.Column<bool>(type: "INTEGER", nullable: false),
                    EnableMqtt = table.Column<bool>(type: "INTEGER", nullable: false),
                    ZipSeed = table.Column<byte[]>(type: "BLOB", nullable: true),
                    HasBackup = table.Column<bool>(type: "INTEGER", nullable: false),
                    BackupIncludesCerts = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Devices", x => x.Id);
                });

            // ImportType is the enum's integer value. UserId has no foreign key, so a log row can
            // outlive its user.
            migrationBuilder.CreateTable(
                name: "ImportLogs",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ImportedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    FileName = table.Column<string>(type: "TEXT", nullable: false),
                    TotalRecords = table.Column<int>(type: "INTEGER", nullable: false),
                    SuccessCount = table.Column<int>(type: "INTEGER", nullable: false),
                    ErrorCount = table.Column<int>(type: "INTEGER", nullable: false),
                    ImportType = table.Column<int>(type: "INTEGER", nullable: false),
                    Details = table.Column<string>(type: "TEXT", nullable: true),
                    UserId = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ImportLogs", x => x.Id);
                });

            // Role holds the UserRole value as an integer, and the seed row stores 2 for Admin.
            migrationBuilder.CreateTable(
                name: "Users",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Username = table.Column<string>(type: "TEXT", nullable: false),
                    Email = table.Column<string>(type: "TEXT", nullable: false),
                    PasswordHash = table.Column<string>(type: "TEXT", nullable: false),
                    Role = table.Column<int>(type: "INTEGER", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Users", x => x.Id);
                });

            // Created after ConfigurationTemplates because its foreign key needs that table to
            // exist.
            migrationBuilder.CreateTable(
                name: "TemplateSections",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    TemplateId = table.Column<int>(type: "INTEGER", nullable: false),
                    SectionType = table.Column<int>(type: "INTEGER", nullable: false),
                    SubsectionName = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    SectionOrder = table.Column<int>(type: "INTEGER", nullable: false),
                    IsRequired = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TemplateSections", x => x.Id);
                    // Deleting a template deletes its sections.
                    table.ForeignKey(
                        name: "FK_TemplateSections_ConfigurationTemplates_TemplateId",
                        column: x => x.TemplateId,
                        principalTable: "ConfigurationTemplates",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Comes after both Devices and ConfigurationTemplates, which it references.
            migrationBuilder.CreateTable(
                name: "ConfigurationJobs",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DeviceId = table.Column<int>(type: "INTEGER", nullable: false),
                    TemplateId = table.Column<int>(type: "INTEGER", nullable: false),
                    UserId = table.Column<int>(type: "INTEGER", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    GeneratedJsonPath = table.Column<string>(type: "TEXT", nullable: true),
                    GeneratedJsonContent = table.Column<string>(type: "TEXT", nullable: true),
                    GeneratedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CompletedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ErrorMessage = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // UserId has no foreign key here, unlike the device and template columns.
                    table.PrimaryKey("PK_ConfigurationJobs", x => x.Id);
                    // A template that still has jobs cannot be deleted; its jobs must go first.
                    table.ForeignKey(
                        name: "FK_ConfigurationJobs_ConfigurationTemplates_TemplateId",
                        column: x => x.TemplateId,
                        principalTable: "ConfigurationTemplates",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Deleting a device deletes all of its jobs.
                    table.ForeignKey(
                        name: "FK_ConfigurationJobs_Devices_DeviceId",
                        column: x => x.DeviceId,
                        principalTable: "Devices",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Created last because it references TemplateSections.
            migrationBuilder.CreateTable(
                name: "TemplateSectionParameters",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SectionId = table.Column<int>(type: "INTEGER", nullable: false),
                    JsonPath = table.Column<string>(type: "TEXT", nullable: false),
                    ParameterName = table.Column<string>(type: "TEXT", nullable: false),
                    DisplayName = table.Column<string>(type: "TEXT", nullable: false),
                    ParameterType = table.Column<int>(type: "INTEGER", nullable: false),
                    IsRequired = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsPersonalizable = table.Column<bool>(type: "INTEGER", nullable: false),
                    DefaultValue = table.Column<string>(type: "TEXT", nullable: true),
                    MinValue = table.Column<string>(type: "TEXT", nullable: true),
                    MaxValue = table.Column<string>(type: "TEXT", nullable: true),
                    AllowedValues = table.Column<string>(type: "TEXT", nullable: true),
                    ValidationRegex = table.Column<string>(type: "TEXT", nullable: true),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    ParameterOrder = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TemplateSectionParameters", x => x.Id);
                    // Together with the section cascade, deleting a template removes its
                    // parameters too.
                    table.ForeignKey(
                        name: "FK_TemplateSectionParameters_TemplateSections_SectionId",
                        column: x => x.SectionId,
                        principalTable: "TemplateSections",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // These values must match the HasData row in AppDbContext, or the model and this
            // migration drift apart. With Id 1 taken explicitly, autoincrement hands out 2 to the
            // next user.
            migrationBuilder.InsertData(
                table: "Users",
                columns: new[] { "Id", "CreatedAt", "Email", "IsActive", "PasswordHash", "Role", "UpdatedAt", "Username" },
                columnTypes: new[] { "INTEGER", "TEXT", "TEXT", "INTEGER", "TEXT", "INTEGER", "TEXT", "TEXT" },
                values: new object[] { 1, new DateTime(2026, 2, 25, 0, 0, 0, 0, DateTimeKind.Utc), "admin@localhost", true, "$2a$11$owTjAVcuyClC2mSGlbnzw.1Dr0ad2TtCoOVcpLooAHhpzYZa7tg8y", 2, new DateTime(2026, 2, 25, 0, 0, 0, 0, DateTimeKind.Utc), "admin" });

            // Indexes come after the tables and the seed row. The unique ones enforce SettingKey,
            // TemplateName and Username in the database even when a check in code is skipped.
            migrationBuilder.CreateIndex(
                name: "IX_ApplicationSettings_SettingKey",
                table: "ApplicationSettings",
                column: "SettingKey",
                unique: true);

            // Each foreign key column gets an index, which also serves the cascade and restrict
            // checks.
            migrationBuilder.CreateIndex(
                name: "IX_ConfigurationJobs_DeviceId",
                table: "ConfigurationJobs",
                column: "DeviceId");

            migrationBuilder.CreateIndex(
                name: "IX_ConfigurationJobs_TemplateId",
                table: "ConfigurationJobs",
                column: "TemplateId");

            // A second template with an existing name fails to insert.
            migrationBuilder.CreateIndex(
                name: "IX_ConfigurationTemplates_TemplateName",
                table: "ConfigurationTemplates",
                column: "TemplateName",
                unique: true);

            // Not unique, matching the model.
            migrationBuilder.CreateIndex(
                name: "IX_Devices_DeviceName",
                table: "Devices",
                column: "DeviceName");

            migrationBuilder.CreateIndex(
                name: "IX_TemplateSectionParameters_SectionId",
                table: "TemplateSectionParameters",
                column: "SectionId");

            migrationBuilder.CreateIndex(
                name: "IX_TemplateSections_TemplateId",
                table: "TemplateSections",
                column: "TemplateId");

            // The seeded "admin" already holds this name, so no other user can take it.
            migrationBuilder.CreateIndex(
                name: "IX_Users_Username",
                table: "Users",
                column: "Username",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dependent tables are dropped before the tables they reference.
            migrationBuilder.DropTable(
                name: "ApplicationSettings");

            // Dropped before Devices and ConfigurationTemplates, which it references.
            migrationBuilder.DropTable(
                name: "ConfigurationJobs");

            migrationBuilder.DropTable(
                name: "ImportLogs");

            // Dropped before TemplateSections, which it references.
            migrationBuilder.DropTable(
                name: "TemplateSectionParameters");

            // This also removes the seeded administrator.
            migrationBuilder.DropTable(
                name: "Users");

            migrationBuilder.DropTable(
                name: "Devices");

            // Dropped before ConfigurationTemplates, which it references.
            migrationBuilder.DropTable(
                name: "TemplateSections");

            // Last, because jobs and sections both referenced it.
            migrationBuilder.DropTable(
                name: "ConfigurationTemplates");
        }
    }
}
