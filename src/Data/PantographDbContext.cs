/*
 * An EF Core context over designs, tags, categories and the design-tag link rows.
 */
using Microsoft.EntityFrameworkCore;
using telmerel.PantographManager.Models;

namespace telmerel.PantographManager.Data;

/// <summary>
/// The local library; App creates the schema with EnsureCreated, without migrations.
/// </summary>
public class PantographDbContext : DbContext
{
    public PantographDbContext(DbContextOptions<PantographDbContext> options) : base(options) { }

    public DbSet<DesignEntry> DesignEntries => Set<DesignEntry>();
    public DbSet<Tag> Tags => Set<Tag>();
    public DbSet<TagCategory> TagCategories => Set<TagCategory>();
    public DbSet<DesignTag> DesignTags => Set<DesignTag>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // The link row has no Id of its own, so the pair (design, tag) is its key, which also bars
        // the same tag twice on one design.
        modelBuilder.Entity<DesignTag>().HasKey(dt => new { dt.DesignEntryId, dt.TagId });
        // Ties each tag to its category through TagCategoryId, with Category.Tags as the reverse
        // collection.
        modelBuilder.Entity<Tag>()
            .HasOne(t => t.Category)
            .WithMany(c => c.Tags)
            .HasForeignKey(t => t.TagCategoryId);
    }
}
