/*
 * Stores plans as Markdown files with YAML frontmatter, one file per plan in the current
 * workspace's plans folder. Every read goes through LoadPlansAsync, which scans and parses each
 * file and returns the plans newest first. Lookups by id or status, deletion and task linking all
 * reload the whole folder this way. Writes rebuild the full file from a CerberusPlan through
 * SerializePlan, and PlanFrontmatter is the YAML shape in both directions. Create, update, delete
 * and task linking publish events after the file is written, while SetPlanningConversationAsync
 * writes without publishing.
 */
using Cerberus.Core.Plans.Events;
using Cerberus.Core.Storage;
using Cerberus.Core.Workspaces;
using Mythetech.Framework.Infrastructure.MessageBus;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Cerberus.Core.Plans.Services;

/// <summary>
/// Filesystem-backed implementation of <see cref="IPlanService"/>.
/// Plans are stored as Markdown files with YAML frontmatter in the workspace's
/// <c>Cerberus/plans/</c> folder.
/// </summary>
internal sealed class PlanService : IPlanService
{
    /// <summary>
    /// A line equal to this after trimming opens and closes the frontmatter block, both when
    /// parsing and when serializing.
    /// </summary>
    private const string FrontmatterDelimiter = "---";

    private readonly IWorkspaceService _workspaceService;
    private readonly StoragePaths _paths;
    private readonly IMessageBus _messageBus;
    private readonly IDeserializer _yamlDeserializer;
    private readonly ISerializer _yamlSerializer;

    public PlanService(
        IWorkspaceService workspaceService,
        StoragePaths paths,
        IMessageBus messageBus)
    {
        _workspaceService = workspaceService;
        _paths = paths;
        _messageBus = messageBus;

        // Camel-case mapping matches YAML keys such as createdAt to PlanFrontmatter properties,
        // and unknown keys are ignored so that extra frontmatter fields do not fail the parse.
        _yamlDeserializer = new DeserializerBuilder()
            .WithNamingConvention(CamelCaseNamingConvention.Instance)
            .IgnoreUnmatchedProperties()
            .Build();

        // OmitDefaults leaves out fields at their default value, such as a null FinalizedAt or
        // PlanningConversationId, and parsing then gets the PlanFrontmatter defaults back.
        _yamlSerializer = new SerializerBuilder()
            .WithNamingConvention(CamelCaseNamingConvention.Instance)
            .ConfigureDefaultValuesHandling(DefaultValuesHandling.OmitDefaults)
            .Build();
    }

    public async Task<IReadOnlyList<CerberusPlan>> LoadPlansAsync(CancellationToken ct = default)
    {
        // With no workspace open this returns an empty list, whereas CreatePlanAsync throws in
        // that case.
        var workspace = _workspaceService.CurrentWorkspace;
        if (workspace is null)
            return [];

        var plansRoot = _paths.PlansFolder(workspace);
        if (!Directory.Exists(plansRoot))
            return [];

        var plans = new List<CerberusPlan>();
        // Only top-level .md files are read; subfolders are not searched.
        var planFiles = Directory.GetFiles(plansRoot, "*.md");

        foreach (var file in planFiles)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var content = await File.ReadAllTextAsync(file, ct);
                // ParsePlanFile returns null for a file without two delimiters or with YAML that
                // fails to deserialize, so such files are skipped quietly, while read errors reach
                // the catch below.
                var plan = ParsePlanFile(content, file);
                if (plan is not null)
                {
                    // WorkspaceId is not part of the frontmatter, so it is filled in from the
                    // workspace being loaded.
                    plan.WorkspaceId = workspace.Id;
                    plans.Add(plan);
                }
            }
            // Intentional: skip individual files that fail to parse or load so
            // one corrupt plan file does not prevent the others from loading.
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Failed to load plan from {file}: {ex.Message}");
            }
        }

        return plans.OrderByDescending(p => p.CreatedAt).ToList();
    }

    public async Task<CerberusPlan> CreatePlanAsync(CreatePlanRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The title must not be null, empty or whitespace, because it becomes the file name.
        ArgumentException.ThrowIfNullOrWhiteSpace(request.Title);

        var workspace = _workspaceService.CurrentWorkspace
            ?? throw new InvalidOperationException("No workspace is open.");

        var plansDir = _paths.PlansFolder(workspace);
        // CreateDirectory does nothing if the folder already exists.
        Directory.CreateDirectory(plansDir);

        var plan = new CerberusPlan
        {
            Id = Guid.NewGuid(),
            Title = request.Title,
            Body = request.Body,
            Tags = request.Tags?.ToList() ?? [],
            Status = PlanStatus.Draft,
            CreatedAt = DateTime.UtcNow,
            WorkspaceId = workspace.Id
        };

        // Build file path from title
        var sanitized = SanitizeFileName(request.Title);
        var fileName = $"{sanitized}.md";
        plan.FilePath = Path.Combine(plansDir, fileName);

        // Handle name collisions
        var counter = 1;
        // Example: "My Plan" gives my-plan.md; if that name is taken, the loop tries my-plan-1.md,
        // then my-plan-2.md, and so on. A title made only of spaces or invalid characters
        // sanitizes to an empty string, giving ".md" and then "-1.md".
        while (File.Exists(plan.FilePath))
        {
            fileName = $"{sanitized}-{counter++}.md";
            plan.FilePath = Path.Combine(plansDir, fileName);
        }

        var content = SerializePlan(plan);
        await File.WriteAllTextAsync(plan.FilePath, content, ct);

        // The event is published only after the file has been written.
        await _messageBus.PublishAsync(new PlanCreatedEvent(plan.Id, plan.Title));

        return plan;
    }

    public async Task UpdatePlanAsync(CerberusPlan plan, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(plan);

        // Update only overwrites an existing file, so FilePath must come from a plan that was
        // loaded or created.
        if (string.IsNullOrEmpty(plan.FilePath) || !File.Exists(plan.FilePath))
            throw new InvalidOperationException($"Plan file not found: {plan.FilePath}");

        // The current file is read before it is overwritten so the event can carry the old status;
        // if the old file does not parse, the old status is taken as Draft.
        var existing = await File.ReadAllTextAsync(plan.FilePath, ct);
        var existingPlan = ParsePlanFile(existing, plan.FilePath);
        var oldStatus = existingPlan?.Status ?? PlanStatus.Draft;

        var content = SerializePlan(plan);
        await File.WriteAllTextAsync(plan.FilePath, content, ct);

        await _messageBus.PublishAsync(new PlanUpdatedEvent(plan.Id, plan.Title, oldStatus, plan.Status));
    }

    public async Task SetPlanningConversationAsync(Guid planId, Guid conversationId, CancellationToken ct = default)
    {
        // This writes the file directly, so unlike UpdatePlanAsync no PlanUpdatedEvent is
        // published.
        var plan = await GetPlanAsync(planId, ct)
            ?? throw new InvalidOperationException($"Plan not found: {planId}");

        plan.PlanningConversationId = conversationId;

        var content = SerializePlan(plan);
        await File.WriteAllTextAsync(plan.FilePath, content, ct);
    }

    public async Task DeletePlanAsync(Guid planId, CancellationToken ct = default)
    {
        // A plan whose file failed to parse is not in this list, so its id counts as not found.
        var plans = await LoadPlansAsync(ct);
        var plan = plans.FirstOrDefault(p => p.Id == planId)
            ?? throw new InvalidOperationException($"Plan not found: {planId}");

        if (File.Exists(plan.FilePath))
            File.Delete(plan.FilePath);

        await _messageBus.PublishAsync(new PlanDeletedEvent(planId));
    }

    public async Task<IReadOnlyList<CerberusPlan>> GetPlansByStatusAsync(PlanStatus status, CancellationToken ct = default)
    {
        var plans = await LoadPlansAsync(ct);
        return plans.Where(p => p.Status == status).ToList();
    }

    public async Task<CerberusPlan?> GetPlanAsync(Guid planId, CancellationToken ct = default)
    {
        var plans = await LoadPlansAsync(ct);
        return plans.FirstOrDefault(p => p.Id == planId);
    }

    public async Task LinkTasksToPlanAsync(Guid planId, IEnumerable<Guid> taskIds, CancellationToken ct = default)
    {
        var plan = await GetPlanAsync(planId, ct)
            ?? throw new InvalidOperationException($"Plan not found: {planId}");

        var taskIdList = taskIds.ToList();
        // AddRange appends, so linking the same ids twice stores duplicates; Status and
        // FinalizedAt are overwritten on every call.
        plan.GeneratedTaskIds.AddRange(taskIdList);
        plan.Status = PlanStatus.Finalized;
        plan.FinalizedAt = DateTime.UtcNow;

        // UpdatePlanAsync publishes a PlanUpdatedEvent with the old and new status, so subscribers
        // get that event followed by the PlanFinalizedEvent below.
        await UpdatePlanAsync(plan, ct);

        await _messageBus.PublishAsync(new PlanFinalizedEvent(plan.Id, plan.Title, taskIdList));
    }

    #region Parsing and Serialization

    private CerberusPlan? ParsePlanFile(string content, string filePath)
    {
        // Lines of a CRLF file keep their '\r'; the Trim in the delimiter checks still lets
        // "---\r" match.
        var lines = content.Split('\n');

        // Find frontmatter boundaries
        var firstDelim = Array.FindIndex(lines, l => l.Trim() == FrontmatterDelimiter);
        // The first delimiter need not be on the first line, and any text before it is discarded.
        if (firstDelim < 0)
            return null;

        // The search starts after the first delimiter, so a later "---" in the body stays part of
        // the body.
        var secondDelim = Array.FindIndex(lines, firstDelim + 1, l => l.Trim() == FrontmatterDelimiter);
        if (secondDelim < 0)
            return null;

        var frontmatterLines = lines.Skip(firstDelim + 1).Take(secondDelim - firstDelim - 1);
        var frontmatterYaml = string.Join('\n', frontmatterLines);

        var bodyLines = lines.Skip(secondDelim + 1);
        // Trim removes the blank line SerializePlan writes after the closing delimiter, along with
        // any outer whitespace of the body itself.
        var body = string.Join('\n', bodyLines).Trim();

        try
        {
            // A null result is treated the same way as a malformed file.
            var frontmatter = _yamlDeserializer.Deserialize<PlanFrontmatter>(frontmatterYaml);
            if (frontmatter is null)
                return null;

            // Keys missing from the YAML keep the PlanFrontmatter defaults, such as status "draft"
            // and empty lists.
            return new CerberusPlan
            {
                Id = frontmatter.Id,
                Title = frontmatter.Title,
                Status = ParseStatus(frontmatter.Status),
                Tags = frontmatter.Tags,
                GeneratedTaskIds = frontmatter.GeneratedTaskIds,
                CreatedAt = frontmatter.CreatedAt,
                FinalizedAt = frontmatter.FinalizedAt,
                PlanningConversationId = frontmatter.PlanningConversationId,
                Body = body,
                FilePath = filePath
            };
        }
        catch
        {
            // Return null to skip malformed plan files
            return null;
        }
    }

    /// <summary>
    /// Status is written in lowercase, so InProgress becomes "inprogress", which ParseStatus maps
    /// back.
    /// </summary>
    private string SerializePlan(CerberusPlan plan)
    {
        var frontmatter = new PlanFrontmatter
        {
            Id = plan.Id,
            Title = plan.Title,
            Status = plan.Status.ToString().ToLowerInvariant(),
            Tags = plan.Tags,
            GeneratedTaskIds = plan.GeneratedTaskIds,
            CreatedAt = plan.CreatedAt,
            FinalizedAt = plan.FinalizedAt,
            PlanningConversationId = plan.PlanningConversationId
        };

        var yaml = _yamlSerializer.Serialize(frontmatter);

        var sb = new System.Text.StringBuilder();
        sb.AppendLine(FrontmatterDelimiter);
        // TrimEnd drops the serializer's trailing newline so the closing delimiter follows on the
        // next line.
        sb.Append(yaml.TrimEnd());
        sb.AppendLine();
        sb.AppendLine(FrontmatterDelimiter);
        // This blank separator line is removed again by the Trim in ParsePlanFile.
        sb.AppendLine();
        sb.Append(plan.Body);

        return sb.ToString();
    }

    /// <summary>
    /// Matching ignores case, and any unrecognized value falls back to Draft instead of failing.
    /// </summary>
    private static PlanStatus ParseStatus(string status) => status.ToLowerInvariant() switch
    {
        "draft" => PlanStatus.Draft,
        "planning" => PlanStatus.Planning,
        "finalized" => PlanStatus.Finalized,
        "inprogress" or "in_progress" or "in-progress" => PlanStatus.InProgress,
        "completed" => PlanStatus.Completed,
        _ => PlanStatus.Draft
    };

    /// <summary>
    /// Example: "My  New Plan" becomes "my--new-plan" and is then collapsed to "my-new-plan"; which
    /// characters count as invalid depends on the platform.
    /// </summary>
    private static string SanitizeFileName(string title)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new System.Text.StringBuilder();
        foreach (var c in title.ToLowerInvariant())
        {
            if (invalid.Contains(c) || c == ' ')
                sb.Append('-');
            else
                sb.Append(c);
        }

        var result = sb.ToString();
        // A single Replace can leave "--" behind (a run of three hyphens becomes "--"), so this
        // repeats until none remain.
        while (result.Contains("--"))
            result = result.Replace("--", "-");

        // Example: " plan " becomes "-plan-" and is trimmed to "plan".
        return result.Trim('-');
    }

    #endregion
}
