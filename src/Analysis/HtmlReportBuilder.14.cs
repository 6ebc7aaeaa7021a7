using System.Text.Json;
using Microsoft.Extensions.Logging;
using PigViewAnalytics.Core.Models;
using PigViewAnalytics.Core.Services;
using Microsoft.Extensions.DependencyInjection;

namespace PigViewAnalytics.Core.Analysis
{
    public partial class HtmlReportBuilder
    {
    }
}
