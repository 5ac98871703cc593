/*
 * Defines the Entity Framework Core model: the ASP.NET Core Identity tables for ApplicationUser,
 * plus sets for clients, groups, audit policies, event log configs and related entities.
 * OnModelCreating adds keys, length limits, unique indexes and relationships on top of the
 * Identity model. Groups own their audit policies and event log configs, while clients point to a
 * group without belonging to it.
 */
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using EventLogCentral.Web.Models;
using Microsoft.EntityFrameworkCore;

namespace EventLogCentral.Web.Data;

public class AppDbContext : IdentityDbContext<ApplicationUser>
{
  public AppDbContext(DbContextOptions<AppDbContext> options)
      : base(options)
  { }

  public DbSet<Client> Clients { get; set; }
  public DbSet<ClientConfig> ClientConfigs { get; set; }
  
  public DbSet<Group> Groups { get; set; }
  public DbSet<GroupAuditLog> GroupAuditLogs { get; set; }
  public DbSet<GroupAuditPolicy> GroupAuditPolicies => Set<GroupAuditPolicy>();
  public DbSet<GroupAuditRuleSet> GroupAuditRuleSets => Set<GroupAuditRuleSet>();
  public DbSet<GroupAuditCondition> GroupAuditConditions => Set<GroupAuditCondition>();
  public DbSet<GroupEventLogConfig> GroupEventLogConfigs => Set<GroupEventLogConfig>();
  public DbSet<WindowsEventLog> WindowsEventLogs { get; set; }
  public DbSet<EventLogField> EventLogFields { get; set; }
  public DbSet<Target> Targets => Set<Target>();
  public DbSet<AppSettings> AppSettings => Set<AppSettings>();
  public DbSet<GroupConfigPayload> GroupConfigPayloads { get; set; }
  public DbSet<ServerState> ServerState => Set<ServerState>();

  public DbSet<GroupFileAuditRule> GroupFileAuditRules { get; set; }


  protected override void OnModelCreating(ModelBuilder modelBuilder)
  {
    // Must run first because it maps the Identity tables and keys; the configuration below only
    // adds to that model.
    base.OnModelCreating(modelBuilder);

    // GROUP
    modelBuilder.Entity<Group>(entity =>
    {
      entity.HasKey(g => g.Id);
      entity.Property(g => g.Name).IsRequired().HasMaxLength(200);

      entity.Property(g => g.EventConfigJson)
              .HasColumnType("TEXT");

      // Group names must be unique, so saving a second group with the same name fails at the
      // database.
      entity.HasIndex(g => g.Name).IsUnique();
    });

    // CLIENT
    modelBuilder.Entity<Client>(entity =>
    {
      entity.HasKey(c => c.Id);
      entity.Property(c => c.MachineName).IsRequired().HasMaxLength(255);
      entity.Property(c => c.ApiKey).IsRequired();

      // Each machine name can be registered only once, so a second client with the same name is
      // rejected on save.
      entity.HasIndex(c => c.MachineName).IsUnique();
      entity.HasIndex(c => c.Id);
      entity.HasIndex(c => new { c.Id, c.ApiKey });
      entity.HasIndex(c => c.GroupId);

      // Deleting a group keeps its clients and sets their GroupId to null instead of deleting
      // them.
      entity.HasOne(c => c.Group)
            .WithMany(g => g.Clients)
            .HasForeignKey(c => c.GroupId)
            .OnDelete(DeleteBehavior.SetNull);
    });

    modelBuilder.Entity<GroupAuditLog>(entity =>
    {
      entity.HasKey(a => a.Id);
    });

    // ClientCascade deletes only the dependents that are loaded into the context, and the database
    // foreign key does not cascade, so a group's policies must be loaded for the group's delete to
    // succeed.
    modelBuilder.Entity<GroupAuditPolicy>()
        .HasOne(p => p.Group)
        .WithMany(g => g.AuditPolicies)
        .HasForeignKey(p => p.GroupId)
        .OnDelete(DeleteBehavior.ClientCascade);

    modelBuilder.Entity<GroupAuditRuleSet>()
        .HasOne(rs => rs.Policy)
        .WithMany(p => p.RuleSets)
        .HasForeignKey(rs => rs.PolicyId)
        .OnDelete(DeleteBehavior.ClientCascade);

    // With the two mappings above, this forms a chain from group to policy to rule set to
    // condition, and each link is removed client-side with its parent.
    modelBuilder.Entity<GroupAuditCondition>()
        .HasOne(c => c.RuleSet)
        .WithMany(rs => rs.Conditions)
        .HasForeignKey(c => c.RuleSetId)
        .OnDelete(DeleteBehavior.ClientCascade);

    modelBuilder.Entity<GroupAuditPolicy>().Property(p => p.LogSource).HasMaxLength(64).IsRequired();
    modelBuilder.Entity<GroupAuditPolicy>().Property(p => p.RuleType).HasMaxLength(16).IsRequired();
    modelBuilder.Entity<GroupAuditCondition>().Property(c => c.Field).HasMaxLength(128).IsRequired();
    modelBuilder.Entity<GroupAuditCondition>().Property(c => c.Operator).HasMaxLength(32).IsRequired();

    // GROUP EVENT LOG CONFIG
    modelBuilder.Entity<GroupEventLogConfig>(entity =>
    {
      entity.HasKey(e => e.Id);
      entity.Property(e => e.LogName)
            .IsRequired()
            .HasMaxLength(64);

      entity.HasOne(e => e.Group)
            .WithMany(g => g.EventLogs)
            .HasForeignKey(e => e.GroupId)
            .OnDelete(DeleteBehavior.ClientCascade);
    });
    modelBuilder.Entity<EventLogField>()
        .HasOne(f => f.WindowsEventLog)
        .WithMany(l => l.Fields)
        .HasForeignKey(f => f.WindowsEventLogId)
        .OnDelete(DeleteBehavior.ClientCascade);

    // Allows one payload for each pair of group and component, so saving a duplicate pair fails.
    modelBuilder.Entity<GroupConfigPayload>()
    .HasIndex(p => new { p.GroupId, p.Component })
    .IsUnique();
  }
}
