using Cerberus.Core.Landing;
using Cerberus.Core.Sessions;
using Cerberus.Core.Tasks;
using Cerberus.Core.Orchestration;
using Cerberus.Core.Workspaces;
using Cerberus.Core.Worktrees;
using Cerberus.Core.Verify;
using LiteDB;

namespace Cerberus.Core.Persistence;

/// <summary>
/// One-time BsonMapper configuration for CLR types LiteDB cannot round-trip on
/// its own. Touch <see cref="EnsureConfigured"/> from any repository's
/// constructor: static constructors run lazily, so the touch is what guarantees
/// the registration happens before the first query maps a document.
/// </summary>
internal static class LiteDbMapping
{
    /// <summary>
    /// Runs once per process and writes to the global mapper, so every LiteDatabase using
    /// BsonMapper.Global sees these rules.
    /// </summary>
    static LiteDbMapping()
    {
        // DateTime loses its Kind on round-trip, so a Local- or Unspecified-Kind
        // value would read back shifted by the UTC offset. Every DateTime is
        // stored as UTC and read back as UTC.
        BsonMapper.Global.RegisterType<DateTime>(
            dt => new BsonValue(dt.ToUniversalTime()),
            bson =>
            {
                // Values already read back as UTC pass through; any other Kind is converted so
                // callers always get Kind Utc.
                var value = (DateTime)bson.RawValue!;
                return value.Kind == DateTimeKind.Utc
                    ? value
                    : value.ToUniversalTime();
            });

        // Pre-registers each stored type with the global mapper during this one-time setup.
        BsonMapper.Global.Entity<Session>();
        BsonMapper.Global.Entity<SessionRepo>();
        BsonMapper.Global.Entity<SessionLanding>();
        BsonMapper.Global.Entity<SessionTotals>();
        BsonMapper.Global.Entity<CerberusTask>();
        BsonMapper.Global.Entity<TaskReview>();
        BsonMapper.Global.Entity<TaskStatusChange>();
        BsonMapper.Global.Entity<AgentSession>();
        BsonMapper.Global.Entity<AgentTranscriptEntryRecord>();
        BsonMapper.Global.Entity<Worktree>();
        BsonMapper.Global.Entity<Workspace>();
        BsonMapper.Global.Entity<WorkspaceProject>();
        BsonMapper.Global.Entity<WorkspaceRepository.AppSetting>();
        BsonMapper.Global.Entity<RepoCheck>();
        BsonMapper.Global.Entity<CheckResult>();
    }

    /// <summary>
    /// No-op whose only job is to force the static constructor above to run on
    /// first touch, before the first query. Repositories call this in their
    /// constructor before using LiteDB.
    /// </summary>
    public static void EnsureConfigured()
    {
    }
}
