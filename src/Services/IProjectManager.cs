namespace PigViewAnalytics.Core.Services;

/// <summary>
/// A project manager as the visualization dashboard sees it.
/// </summary>
public interface IProjectManager
{
    ProjectStatistics GetProjectStatistics();
}
