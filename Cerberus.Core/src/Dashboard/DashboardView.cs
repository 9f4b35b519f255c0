/*
 * The dashboard's two views: a getting-started screen and Pulse.
 */
namespace Cerberus.Core.Dashboard;

public enum DashboardView
{
    GetStarted = 0,
    Pulse = 1,
}
