/*
 * Wraps a ProjectSummary for the result list, whose row text comes from ToString: the display
 * name, followed by the customer after a dot separator when a customer is set.
 */
using RenreTia.Projects.V2;

namespace OpenProject.V2.Views;

/// <summary>En rad i resultatlista: nummer, navn og kunde.</summary>
public sealed class ResultItem
{
    public ResultItem(ProjectSummary project)
    {
        Project = project;
    }

    public ProjectSummary Project { get; }

    public override string ToString()
        => string.IsNullOrWhiteSpace(Project.CustomerName) ? Project.DisplayName : $"{Project.DisplayName}   ·   {Project.CustomerName}";
}
