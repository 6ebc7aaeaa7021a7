/*
 * Carries every setting for one report export: which sections and plots to include, plot size,
 * detection configurations, the AI client and its generated summaries, and branding and pipeline
 * metadata. A caller fills one instance before export. The HTML builder reads from it, for example
 * taking a section narrative from AISummaries by key, so summaries must be stored there before the
 * HTML is built. ReportExportProgress reports progress during an export, and ReportExportResult
 * reports its outcome, plot count, timing and AI request tallies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using PigViewAnalytics.Core.Models;
using PigViewAnalytics.Core.Services;

namespace PigViewAnalytics.Core.Analysis
{
    public class ReportExportOptions
    {
        public string OutputDirectory { get; set; } = "";
        public bool IncludeOverviewPlots { get; set; } = true;
        public bool IncludeStoppagePlots { get; set; } = true;
        /// <summary>
        /// The Max limits have no initializer, so they start at 0; how 0 is handled is up to the
        /// code that reads them.
        /// </summary>
        public int MaxStoppagePlots { get; set; }
        public bool IncludeAccelerometerPlots { get; set; } = true;
        public bool IncludePressurePlots { get; set; } = true;
        public bool IncludeGyroscopePlots { get; set; } = true;
        public bool IncludeTemperaturePlots { get; set; } = true;
        /// <summary>
        /// Unlike most flags here, this one starts false; the bend summary and plot flags below
        /// still default to true.
        /// </summary>
        public bool IncludeBendAnalysis { get; set; }
        public bool IncludeBendSummary { get; set; } = true;
        public bool IncludeBendPlots { get; set; } = true;
        public int MaxBendPlots { get; set; }
        public bool IncludeFeaturePlots { get; set; } = true;
        public int MaxFeaturePlots { get; set; }
        public bool IncludeVibrationPlots { get; set; } = true;
        public int MaxVibrationPlots { get; set; }
        public BendDetectionConfig BendDetectionConfig { get; set; }
        /// <summary>
        /// Cutoff in hertz, 2.5 Hz unless the caller overrides it.
        /// </summary>
        public double GyroCutoffFrequencyHz { get; set; } = 2.5;
        /// <summary>
        /// Null means no speed estimate was supplied.
        /// </summary>
        public double? EstimatedPigSpeedMps { get; set; }

        // New: Weld analysis
        public bool IncludeWeldAnalysis { get; set; }
        public bool IncludeWeldSummary { get; set; } = true;
        public bool IncludeSpeedProfileChart { get; set; } = true;
        public bool IncludeVibrationEvents { get; set; } = true;
        public bool IncludeSmoothedSpeed { get; set; } = true;
        public WeldDetectionConfig WeldDetectionConfig { get; set; }

        // New: AI Summaries
        public bool IncludeAISummaries { get; set; }
        public ILlmClient LlmClient { get; set; }

        // Story 2.4: gauge plate visit status, threaded through to
        // LlmPromptBuilder.TryAppendGaugePlate so the AI narrative can
        // reference tool dimension verification results.
        public GaugePlateStatus GaugePlateStatus { get; set; }

        public bool EnableAutoTuning { get; set; } = true;
        public int PlotWidth { get; set; } = 1000;
        public int PlotHeight { get; set; } = 320;
        public bool ExportJsonData { get; set; } = true;
        public bool OpenAfterExport { get; set; } = true;

        /// <summary>
        /// Maps a section key to narrative text; the executive summary builder reads the
        /// "PigPerformanceSummary" entry and shows a placeholder when it is missing or blank.
        /// </summary>
        public Dictionary<string, string> AISummaries { get; set; } = new();
        /// <summary>
        /// Story 3.1: optional one-paragraph characterization of the host
        /// pipeline (material, manufacturer, service life, anomaly
        /// history). When set, attached to the LLM user message as PIPELINE
        /// CONTEXT. Raw input text — never auto-generated.
        /// </summary>
        public string PipelineContext { get; set; }

        // ── Branding / metadata ──────────────────────────
        public List<byte[]> PigImages { get; set; } = new List<byte[]>();
        public byte[] LogoData { get; set; }             // provider logo
        public byte[] ClientLogoData { get; set; }        // client/operator logo
        public byte[] EquipmentImageData { get; set; }    // equipment image from PDF
        public string PreparedBy { get; set; }
        /// <summary>
        /// The obsolete ClientName property reads and writes this same value, so the two can never
        /// differ.
        /// </summary>
        public string PreparedFor { get; set; }
        /// <summary>Deprecated — use PreparedFor.</summary>
        [Obsolete("Use PreparedFor instead")]
        public string ClientName { get => PreparedFor; set => PreparedFor = value; }
        public string ProjectName { get; set; }
        public string PipelineName { get; set; }
        /// <summary>
        /// Null means not supplied; the units are inches and miles as the names state.
        /// </summary>
        public double? PipelineDiameterInches { get; set; }
        public double? PipelineLengthMiles { get; set; }
        /// <summary>
        /// Latitude and longitude are separate nullables, so either half of a launch or receive
        /// point may be set without the other.
        /// </summary>
        public double? LaunchLatitude { get; set; }
        public double? LaunchLongitude { get; set; }
        public double? ReceiveLatitude { get; set; }
        public double? ReceiveLongitude { get; set; }
        public string TimezoneLabel { get; set; }
        public string ProductName { get; set; }
        public string SerialNumber { get; set; }
        public string HardwareRevision { get; set; }
        public string FirmwareRevision { get; set; }
    }

    // ═══════════════════════════════════════════════════════════════════════
    // Progress / Results
    // ═══════════════════════════════════════════════════════════════════════

    public class ReportExportProgress
    {
        /// <summary>
        /// CurrentItem, TotalItems and PercentComplete are set independently; nothing here keeps
        /// them consistent.
        /// </summary>
        public int CurrentItem { get; set; }
        public int TotalItems { get; set; }
        public double PercentComplete { get; set; }
        public string CurrentStep { get; set; } = "";
        public string StatusMessage { get; set; }
    }

    public class ReportExportResult
    {
        /// <summary>
        /// When Success is false, ErrorMessage holds the reason and ReportPath may be unset.
        /// </summary>
        public bool Success { get; set; }
        public string ReportPath { get; set; }
        public string ErrorMessage { get; set; }
        public int PlotCount { get; set; }
        /// <summary>
        /// Wall-clock time taken by the export.
        /// </summary>
        public TimeSpan Duration { get; set; }

        /// <summary>
        /// Story 6.7: successful AI narratives / AI requests attempted.
        /// Per-section try/catch still applies.
        /// </summary>
        public int AiSummariesRequested { get; set; }
        /// <summary>
        /// Both counters start at 0 and AiWarnings starts empty, so an export with no AI work
        /// reports 0 of 0 and no warnings.
        /// </summary>
        public int AiSummariesGenerated { get; set; } = 0;
        public List<string> AiWarnings { get; set; } = new();
    }
}
