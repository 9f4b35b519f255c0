/*
 * Input for creating a plan: required title, optional body and tags.
 */
namespace Cerberus.Core.Plans;

public record CreatePlanRequest(
    string Title,
    string Body = "",
    List<string>? Tags = null);
