/*
 * Turns report charts and run-data text into short summaries for inspection-report sections by
 * wrapping each in a section-specific prompt and sending it to a language-model client. Each
 * public Generate method checks its own inputs, builds a user prompt and an image list, then hands
 * both to SendRequest along with a model name and a token cap. SendRequest adds the shared system
 * prompt, which is the fixed base text plus any pipeline context given at construction. It turns
 * every outcome into an AISummaryResult, so callers get a success-or-failure value instead of an
 * exception. TestConnectionAsync makes a minimal request without the shared system prompt and
 * reports the outcome as a tuple.
 */
namespace PigViewAnalytics.Core.Services;

/// <summary>
/// Service for generating AI-powered executive summaries for report sections using GPT-4o.
/// </summary>
public class AISummaryService
{
    /// <summary>
    /// The constructor guarantees this is non-null, so the request methods call it without
    /// checking. It is the only outbound dependency, and every summary, including the connection
    /// test, goes through its CompleteChatAsync.
    /// </summary>
    private readonly ILlmClient _llmClient;
    /// <summary>
    /// This is fixed for the life of the instance and may be null. SystemPrompt reads it on every
    /// request, so every summary from this instance carries the same pipeline context. To use a
    /// different pipeline, construct a new service.
    /// </summary>
    private readonly string? _pipelineContext;

    /// <summary>
    /// This is the shared instruction block sent as the system prompt on every SendRequest call. It
    /// frames the model's audience and tone, so the per-section user prompts only need to describe
    /// the chart and the points to cover. Raw string literal indentation is stripped relative to
    /// the closing quotes.
    /// </summary>
    private const string BaseSystemPrompt = """
        You are a pipeline integrity analysis assistant. You are analyzing data and charts from a Pipeline Inspection Gauge (PIG) - an instrumented device that travels through pipelines to collect condition data.
        
        The PIG contains accelerometers, gyroscopes, pressure sensors, and temperature sensors. As it travels through the pipeline, it records vibration signatures that can be analyzed to detect welds, bends, features, and anomalies.
        
        Your audience is pipeline integrity engineers and operators who need to understand:
        - Pig run performance and behavior
        - Pipeline condition indicators
        - Any anomalies requiring further investigation
        
        Provide professional, concise summaries suitable for automated technical inspection reports. Use industry-standard terminology. Be factual and avoid speculation. Focus on observations that would be valuable for integrity assessment.
        """;

    /// <summary>
    /// Builds a system prompt that includes pipeline context if available.
    /// </summary>
    private string SystemPrompt
    {
        // This is recomputed on each read rather than cached, which is cheap because both parts
        // are immutable after construction.
        get
        {
            // Both null and "" count as no context, so an empty string never adds a trailing blank
            // block to the prompt.
            if (!string.IsNullOrEmpty(_pipelineContext))
            {
                // Two newlines separate the base instructions from the context so the model sees
                // them as distinct paragraphs. For example, a context of "Pipeline length: 12 mi"
                // yields the base text, a blank line, then "Pipeline length: 12 mi".
                return $"{BaseSystemPrompt}\n\n{_pipelineContext}";
            }
            // When there is no pipeline context, the constant is sent unchanged.
            return BaseSystemPrompt;
        }
    }

    /// <summary>
    /// Creates a new instance of the AI summary service.
    /// </summary>
    /// <param name="llmClient">The LLM client to use for API calls.</param>
    /// <param name="pipelineContext">Optional pipeline context (pipeline length, bend zones, etc.) to include in prompts.</param>
    public AISummaryService(ILlmClient llmClient, string? pipelineContext = null)
    {
        // This fails fast at construction, so a missing client shows up here rather than as a
        // NullReferenceException inside a later request. SendRequest would otherwise catch that
        // exception and hide it as a failed summary.
        _llmClient = llmClient ?? throw new ArgumentNullException(nameof(llmClient));
        // The value is stored as given and is not validated. Whitespace-only context is not empty
        // by IsNullOrEmpty, so it would still be appended to the system prompt.
        _pipelineContext = pipelineContext;
    }

    #region Public Methods

    /// <summary>
    /// Generates an executive summary for the Speed Profile section.
    /// </summary>
    /// <param name="chartImagePng">PNG bytes of the speed profile chart.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The generated summary result.</returns>
    public async Task<AISummaryResult> GenerateSpeedProfileSummaryAsync(byte[] chartImagePng, CancellationToken cancellationToken = default)
    {
        // The prompt explains the green raw trace and yellow median-filtered trace and the
        // launch-to-receive orientation, because the model only sees pixels and otherwise could
        // not tell which trace is which or which end is launch.
        const string userPrompt = """
            This chart shows estimated pig velocity over time, derived from weld-to-weld timing using accelerometer-based weld detection. 
            
            The green trace shows raw speed estimates calculated directly from detected weld intervals. The yellow trace shows a median-filtered (smoothed) speed profile that suppresses false weld detections and missed welds.
            
            The left side of the graph represents pig launch, and the right side represents pig receive.
            
            Summarize this speed profile in ONE PARAGRAPH for the Speed Profile section of an automated inspection report. Note:
            - Overall speed range and trends
            - Launch and receive behavior
            - Any stalls, surges, or unusual patterns
            - Data quality observations (noise levels, filtering effectiveness)
            - Whether the run appears hydraulically controlled
            """;

        // The single chart is wrapped in a one-element list via a collection expression. Unlike
        // the multi-image methods, the array is not checked for null or zero length here and is
        // passed through as is. The request uses the vision-capable model and caps the answer at
        // 500 tokens, enough for one paragraph.
        return await SendRequest("gpt-4o", userPrompt, [chartImagePng], 500, cancellationToken);
    }

    /// <summary>
    /// Generates an executive summary for the Overview section (Full Run Analysis).
    /// </summary>
    /// <param name="chartImagePng">PNG bytes of the accelerometer profile chart.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The generated summary result.</returns>
    public async Task<AISummaryResult> GenerateOverviewSummaryAsync(byte[] chartImagePng, CancellationToken cancellationToken = default)
    {
        // The prompt describes the chart as vibration intensity over time so the model reads the
        // accelerometer plot as run-long roughness rather than as position data.
        const string userPrompt = """
            This chart shows the full-run accelerometer profile from a pipeline inspection pig. The data represents vibration intensity over time as the pig traveled through the pipeline.
            
            Summarize this profile in ONE PARAGRAPH for the Overview section of an automated inspection report. Note:
            - Overall vibration patterns
            - Any distinct sections with different characteristics
            - Notable events (shocks, elevated vibration zones)
            - General data quality
            """;

        // This uses the same single-image pattern, model and 500-token cap as the other one-chart
        // section summaries.
        return await SendRequest("gpt-4o", userPrompt, [chartImagePng], 500, cancellationToken);
    }

    /// <summary>
    /// Generates an executive summary for a specific bend passage.
    /// </summary>
    /// <param name="chartImagePng">PNG bytes of the bend analysis chart.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The generated summary result.</returns>
    public async Task<AISummaryResult> GenerateBendSummaryAsync(byte[] chartImagePng, CancellationToken cancellationToken = default)
    {
        // The prompt tells the model that tilt-angle changes indicate bend orientation, since
        // whether a bend is horizontal or vertical is not otherwise labelled on the chart.
        const string userPrompt = """
            This chart shows accelerometer and/or gyroscope data as the pig passed through a pipeline bend. Changes in tilt angle indicate bend orientation (horizontal or vertical).
            
            Summarize the pig's passage through this bend in ONE PARAGRAPH. Note:
            - Entry and exit behavior
            - Any difficulty indicators (speed changes, vibration spikes)
            - Bend severity assessment
            - Any concerns for pipeline integrity
            """;

        // This covers one bend per call, so a report with many bends makes one request per bend
        // chart. GenerateBendOverviewSummaryAsync is the text-only alternative for all bends
        // together.
        return await SendRequest("gpt-4o", userPrompt, [chartImagePng], 500, cancellationToken);
    }

    /// <summary>
    /// Generates an executive summary for a stoppage event.
    /// </summary>
    /// <param name="chartImagePng">PNG bytes of the stoppage data chart.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The generated summary result.</returns>
    public async Task<AISummaryResult> GenerateStoppageSummaryAsync(byte[] chartImagePng, CancellationToken cancellationToken = default)
    {
        // The prompt defines a stoppage as a significant slowdown as well as a full stop, so the
        // model does not dismiss charts where speed never reaches zero.
        const string userPrompt = """
            This chart shows sensor data during a pig stoppage event - a period where the pig slowed significantly or stopped moving within the pipeline.
            
            Summarize this stoppage in ONE PARAGRAPH. Note:
            - Duration and severity
            - Likely cause if apparent from data
            - Restart behavior
            - Any concerns for pipeline operations
            """;

        // This is one chart per stoppage event. GenerateStoppageOverviewSummaryAsync summarizes
        // all stoppages from text instead of images.
        return await SendRequest("gpt-4o", userPrompt, [chartImagePng], 500, cancellationToken);
    }

    /// <summary>
    /// Generates an executive summary for the Vibrational Profile section.
    /// </summary>
    /// <param name="chartImagePng">PNG bytes of the baseline vibration chart.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The generated summary result.</returns>
    public async Task<AISummaryResult> GenerateVibrationSummaryAsync(byte[] chartImagePng, CancellationToken cancellationToken = default)
    {
        // This prompt targets a single baseline-vibration chart.
        // GenerateVibrationProfileSummaryAsync is the separate accelerometer-plus-gyroscope
        // variant with optional statistics.
        const string userPrompt = """
            This chart shows baseline vibration levels along the pipeline, indicating the general roughness or condition of different pipeline sections.
            
            Summarize the vibrational profile in ONE PARAGRAPH. Note:
            - Overall vibration levels
            - Any elevated sections and their characteristics
            - Correlation with other events if apparent
            - Data quality assessment
            """;

        // The request uses the same model and 500-token cap as the other single-chart summaries.
        return await SendRequest("gpt-4o", userPrompt, [chartImagePng], 500, cancellationToken);
    }

    /// <summary>
    /// Generates an executive summary for the Operational Conditions section (Pressure and Temperature).
    /// </summary>
    /// <param name="pressureImagePng">PNG bytes of the pressure chart.</param>
    /// <param name="temperatureImagePng">PNG bytes of the temperature chart.</param>
    /// <param name="operationalPressureDetailPng">Optional PNG bytes of the detailed operational pressure chart (from stabilization to pig receipt).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The generated summary result.</returns>
    public async Task<AISummaryResult> GenerateOperationalConditionsSummaryAsync(
        byte[]? pressureImagePng, 
        byte[]? temperatureImagePng,
        byte[]? operationalPressureDetailPng = null,
        CancellationToken cancellationToken = default)
    {
        // Image order here is the order the model receives them: pressure, then temperature, then
        // the optional zoomed detail. The prompt text below refers to them in that order.
        var images = new List<byte[]>();
        // Each branch of the following if-chain either assigns this or returns, so the compiler
        // can prove it is set before the detail check appends to it.
        string userPrompt;

        // A null array and a zero-length array are both treated as no chart. The combined prompt
        // is chosen only when both charts carry bytes.
        if (pressureImagePng != null && pressureImagePng.Length > 0 && 
            temperatureImagePng != null && temperatureImagePng.Length > 0)
        {
            // Pressure goes first so it lines up with the prompt, which lists pressure points
            // before temperature.
            images.Add(pressureImagePng);
            // Temperature is the second image in the both-available case.
            images.Add(temperatureImagePng);
            
            // The prompt wording covers both quantities and asks for pressure stability and
            // temperature trends together, since both charts are attached.
            userPrompt = """
                These charts show pressure and/or temperature profiles recorded during a pipeline pig run. The data represents operational conditions as the pig traveled through the pipeline.
                
                Summarize the operational conditions in ONE PARAGRAPH for the Operational Conditions section of an automated inspection report. Note:
                - Overall pressure range and stability
                - Temperature trends (cooling/heating along the run)
                - Any anomalies or sudden changes that may indicate valves, branches, or operational events
                - Whether conditions appear normal for pipeline operations
                """;
        }
        else if (pressureImagePng != null && pressureImagePng.Length > 0)
        {
            // This branch is reached only when temperature is null or empty, so exactly one chart
            // is attached.
            images.Add(pressureImagePng);
            
            // The prompt states that temperature data was unavailable, so the model does not
            // report its absence as an anomaly or invent temperature observations.
            userPrompt = """
                This chart shows the pressure profile recorded during a pipeline pig run. Temperature data was not available for this run.
                
                Summarize the pressure profile in ONE PARAGRAPH for the Operational Conditions section of an automated inspection report. Note:
                - Overall pressure range and stability
                - Any anomalies or sudden changes that may indicate valves, branches, or operational events
                - Whether pressure conditions appear normal for pipeline operations
                """;
        }
        else if (temperatureImagePng != null && temperatureImagePng.Length > 0)
        {
            // This branch is reached only when pressure is null or empty, so temperature is the
            // sole chart.
            images.Add(temperatureImagePng);
            
            // The prompt states that pressure data was unavailable and drops the
            // pressure-stability bullet accordingly.
            userPrompt = """
                This chart shows the temperature profile recorded during a pipeline pig run. Pressure data was not available for this run.
                
                Summarize the temperature profile in ONE PARAGRAPH for the Operational Conditions section of an automated inspection report. Note:
                - Overall temperature range
                - Temperature trends (cooling/heating along the run)
                - Any anomalies that may indicate operational events
                - Whether temperature conditions appear normal
                """;
        }
        else
        {
            // This returns before any API call. A zoomed pressure detail chart alone does not
            // reach the detail step, because this check runs first and ignores
            // operationalPressureDetailPng.
            return AISummaryResult.Failed("No pressure or temperature data available");
        }

        // Add detailed pressure chart if available
        if (operationalPressureDetailPng != null && operationalPressureDetailPng.Length > 0)
        {
            // The detail chart is always appended last, after the one or two base charts. For
            // example, pressure only plus detail sends [pressure, detail].
            images.Add(operationalPressureDetailPng);
            // The note is appended to whichever base prompt was chosen, after a blank line, so the
            // model knows the extra image is a zoomed view from line stabilization to receipt and
            // not a third sensor.
            userPrompt += "\n\nAn additional ZOOMED OPERATIONAL PRESSURE PROFILE is included showing pressure detail from when the line stabilized to pig receipt. This plot provides better resolution for seeing pressure variations during the pig's journey through the pipeline. Use this to identify pressure trends, fluctuations, or anomalies during the operational phase.";
        }

        // The list holds between one and three images depending on which inputs were non-empty.
        return await SendRequest("gpt-4o", userPrompt, images, 500, cancellationToken);
    }

    /// <summary>
    /// Generates an executive summary for the Vibrational Profile section based on accelerometer and gyroscope data.
    /// </summary>
    /// <param name="accelImagePng">PNG bytes of the accelerometer profile chart.</param>
    /// <param name="gyroImagePng">PNG bytes of the gyroscope profile chart.</param>
    /// <param name="vibrationDataSummary">Optional vibration data summary text to supplement the charts.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The generated summary result.</returns>
    public async Task<AISummaryResult> GenerateVibrationProfileSummaryAsync(
        byte[]? accelImagePng,
        byte[]? gyroImagePng,
        string? vibrationDataSummary,
        CancellationToken cancellationToken = default)
    {
        // The order is accelerometer then gyroscope, matching the prompt, which describes the
        // accelerometer profile first.
        var images = new List<byte[]>();
        
        // A null or zero-length accelerometer chart is skipped rather than failing the request, so
        // a gyroscope-only run still gets a summary.
        if (accelImagePng != null && accelImagePng.Length > 0)
        {
            // The accelerometer chart is first in the list whenever it is present.
            images.Add(accelImagePng);
        }
        
        // This is checked independently of the accelerometer. Either chart, both, or neither may
        // end up in the list.
        if (gyroImagePng != null && gyroImagePng.Length > 0)
        {
            // If the accelerometer was skipped, the gyroscope chart becomes the only image.
            images.Add(gyroImagePng);
        }

        // This is reached with zero images only when both charts were null or empty. The
        // statistics text alone is not enough to proceed.
        if (images.Count == 0)
        {
            // This returns before any API call, so no tokens are spent when there is nothing to
            // look at.
            return AISummaryResult.Failed("No accelerometer or gyroscope data available");
        }

        // Null, empty, or whitespace-only statistics collapse to "", which leaves only a blank
        // line where the statistics block would go. Otherwise the text is prefixed with a heading
        // line so the model can tell it apart from the chart descriptions.
        var dataContext = string.IsNullOrWhiteSpace(vibrationDataSummary) 
            ? "" 
            : $"Additional vibration statistics:\n{vibrationDataSummary}";

        // This is a single-$ interpolated raw string, so {dataContext} is substituted and the
        // indentation up to the closing quotes is stripped. The prompt always mentions both
        // sensors even if only one image was attached.
        var userPrompt = $"""
            These images show accelerometer and gyroscope profiles from a pipeline pig run, along with vibration baseline data.
            
            The accelerometer profile shows vibration intensity over time - higher values indicate rougher sections or impact events.
            The gyroscope profile shows angular rotation rates - peaks indicate bends, rotations, or directional changes.
            
            {dataContext}
            
            Summarize the vibrational profile in ONE PARAGRAPH for the Vibrational Profile section of an automated inspection report. Note:
            - Overall vibration characteristics throughout the run
            - Any sections with notably different vibration signatures
            - Correlation between accelerometer and gyroscope data
            - Any areas of concern for pipeline integrity
            - General assessment of pipe condition based on vibration patterns
            """;

        // Between one and two images are sent under the standard 500-token cap.
        return await SendRequest("gpt-4o", userPrompt, images, 500, cancellationToken);
    }

    /// <summary>
    /// Generates a comprehensive Pig Performance Summary for the Full Run Overview section.
    /// This summary is designed to help operators understand run performance, identify issues,
    /// and determine areas needing attention.
    /// </summary>
    /// <param name="speedPlot">PNG bytes of the speed profile overview plot.</param>
    /// <param name="accelPlot">PNG bytes of the accelerometer profile overview plot.</param>
    /// <param name="pressurePlot">PNG bytes of the pressure profile overview plot.</param>
    /// <param name="gyroPlot">PNG bytes of the gyroscope profile overview plot.</param>
    /// <param name="detailPlots">List of PNG bytes for detail plots (stoppages, high shocks, etc.).</param>
    /// <param name="structuredDataSummary">Structured JSON/text summary of run data, axis of concern, stoppages, etc.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The generated summary result.</returns>
    public async Task<AISummaryResult> GeneratePigPerformanceSummaryAsync(
        byte[]? speedPlot,
        byte[]? accelPlot,
        byte[]? pressurePlot,
        byte[]? gyroPlot,
        List<byte[]>? detailPlots,
        string? structuredDataSummary,
        CancellationToken cancellationToken = default)
    {
        // Images are added in a fixed order: speed, accelerometer, pressure, gyroscope, then the
        // detail plots. This matches the ATTACHED IMAGES description in the prompt.
        var images = new List<byte[]>();
        
        // Add overview plots
        if (speedPlot != null && speedPlot.Length > 0)
        {
            // Each overview plot is optional. A null or empty array is skipped without leaving a
            // gap, so later plots shift forward.
            images.Add(speedPlot);
        }
        
        // The accelerometer overview is the second candidate image.
        if (accelPlot != null && accelPlot.Length > 0)
        {
            // It lands right after speed when speed was present, otherwise it is first.
            images.Add(accelPlot);
        }

        // The pressure overview is the third candidate.
        if (pressurePlot != null && pressurePlot.Length > 0)
        {
            // Because skipped plots leave no placeholder, the model cannot rely on position alone
            // to tell which overview is which.
            images.Add(pressurePlot);
        }

        // The gyroscope overview is the last of the four fixed plots.
        if (gyroPlot != null && gyroPlot.Length > 0)
        {
            // The gyroscope plot is added before any detail plots.
            images.Add(gyroPlot);
        }

        // Add detail plots
        if (detailPlots != null)
        {
            // Detail plots keep the caller's list order after the overviews. For example, speed,
            // gyro and details [empty, X] give [speed, gyro, X].
            foreach (var detailPlot in detailPlots)
            {
                // Individual null or empty entries in the detail list are dropped, so one bad
                // entry does not fail the whole summary.
                if (detailPlot != null && detailPlot.Length > 0)
                {
                    // There is no cap on the number of detail plots, so the request size grows
                    // with the caller's list.
                    images.Add(detailPlot);
                }
            }
        }

        // This fails only if every overview and detail plot was missing or empty. The structured
        // text alone does not get a summary.
        if (images.Count == 0)
        {
            // This returns before any API call.
            return AISummaryResult.Failed("No plot images available for performance summary");
        }

        // The $$ raw string makes {{...}} the interpolation hole and leaves single braces literal.
        // A null structuredDataSummary interpolates as an empty string, leaving the STRUCTURED
        // DATA heading with nothing under it. The fixed response format with bold headings and a
        // health score is spelled out so downstream report text has a predictable layout.
        var fullPrompt = $$"""
            You are creating a PIG PERFORMANCE SUMMARY for a pipeline inspection report. This summary must serve three critical purposes:

            1. **PRE-ILI / GAUGE PIG INSURANCE**: If something went wrong, where and why should the operator look?
            2. **ROUTINE CLEANING**: Is the line getting cleaner? Where are debris/interaction zones?
            3. **OPERATIONAL RECORD**: What happened, when, under what conditions?

            ATTACHED IMAGES:
            - Overview plots showing the full run (speed, accelerometer, pressure, gyroscope)
            - Detail plots of significant events (stoppages, high shocks, problem areas)

            STRUCTURED DATA:
            {{structuredDataSummary}}

            ANALYSIS REQUIREMENTS:
            1. **GAUGE PLATE DAMAGE**: If the structured data indicates gauge plate damage was observed:
               - MINOR DEFLECTION: Look for a single impact event or tight restriction that could cause deflection without catastrophic failure
               - MODERATE DAMAGE: Find the significant impact - analyze shock magnitude and what preceded it (debris field? hard bend?)
               - SEVERE DAMAGE: PRIORITY - Identify the exact failure point (look for sudden high-G shock followed by changed vibration baseline), report time and mile marker prominently
            2. If you see evidence of a broken gauge plate (major shock followed by changed vibration behavior), call it out IMMEDIATELY
            3. If there are clusters of shocks/vibration in specific areas, identify them as potential debris fields
            4. Note any stoppages and whether they correlate with features or high vibration
            5. Identify the WORST areas of the pipeline that need attention
            6. Assess overall run success - did the pig complete without major issues?

            IMPORTANT: All distances should be reported in MILES (not feet). The structured data provides distances in miles.

            RESPOND WITH EXACTLY THIS FORMAT:

            **OVERALL ASSESSMENT** (2-3 sentences): Was this a successful run? Major findings at a glance. If gauge plate damage was reported, mention the likely cause.

            **AREAS REQUIRING ACTION** (2-3 sentences): Specific locations needing inspection or follow-up. Include mile markers. For gauge plate damage, prioritize the suspected damage location.

            **KEY FINDINGS:**
            - [Use ⚠️ for items requiring immediate attention - gauge plate damage events should ALWAYS have this]
            - [Include TIME and DISTANCE IN MILES for every finding where available]
            - [Be specific: "High shock at 2:34:15 (mile 2.36) - potential debris impact"]
            - [For gauge plate damage: "⚠️ LIKELY DAMAGE POINT at 1:45:30 (mile 15.2) - 45g shock followed by 20% baseline increase"]
            - [3-7 bullet points maximum]

            **RUN HEALTH SCORE:** [EXCELLENT / GOOD / FAIR / POOR / CRITICAL] with one-line justification
            """;

        // The 1200-token cap is larger than elsewhere because the required format has several
        // sections and up to seven findings.
        return await SendRequest("gpt-4o", fullPrompt, images, 1200, cancellationToken);
    }

    /// <summary>
    /// Generates an executive summary using a custom prompt.
    /// </summary>
    /// <param name="chartImagePng">PNG bytes of the chart.</param>
    /// <param name="customPrompt">The custom prompt to use.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The generated summary result.</returns>
    public async Task<AISummaryResult> GenerateCustomSummaryAsync(byte[] chartImagePng, string customPrompt, CancellationToken cancellationToken = default)
    {
        // The caller's prompt is sent verbatim, but it still gets the shared system prompt and
        // pipeline context. The chart is not checked for null or empty before being wrapped.
        return await SendRequest("gpt-4o", customPrompt, [chartImagePng], 500, cancellationToken);
    }

    /// <summary>
    /// Generates an executive summary for the Stoppage Overview section based on structured stoppage data.
    /// </summary>
    /// <param name="stoppageDataSummary">Text summary of stoppage data (count, durations, locations, etc.).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The generated summary result.</returns>
    public async Task<AISummaryResult> GenerateStoppageOverviewSummaryAsync(string stoppageDataSummary, CancellationToken cancellationToken = default)
    {
        // Whitespace-only input is rejected as well as null or empty, so the model is never asked
        // to summarize a blank data block.
        if (string.IsNullOrWhiteSpace(stoppageDataSummary))
        {
            // This returns before any API call.
            return AISummaryResult.Failed("No stoppage data provided");
        }

        // The $$ raw string means {{stoppageDataSummary}} is the interpolation point. Other
        // literal braces in the caller's text pass through unchanged because interpolation does
        // not re-parse inserted values.
        var fullPrompt = $$"""
            You are summarizing pipeline pig stoppage events for an inspection report.

            STOPPAGE DATA:
            {{stoppageDataSummary}}

            Summarize the stoppages in 2-3 sentences for the Stoppage Overview section. Cover:
            - Overall assessment (were stoppages problematic or routine?)
            - Worst/longest stoppage and its likely cause if discernible
            - Pattern observations (clustered? spread out? increasing toward end?)
            - Recommendations for operations if any stoppages are concerning

            Be concise and actionable. Use plain language suitable for operations personnel.
            """;

        // The request is text-only, with null images and the lighter model. The 300-token cap
        // matches the 2-3 sentence request.
        return await SendRequest("gpt-4o-mini", fullPrompt, null, 300, cancellationToken);
    }

    /// <summary>
    /// Generates an executive summary for the Bend Overview section based on structured bend data.
    /// </summary>
    /// <param name="bendDataSummary">Text summary of bend data (count, severity, difficulty indicators, etc.).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The generated summary result.</returns>
    public async Task<AISummaryResult> GenerateBendOverviewSummaryAsync(string bendDataSummary, CancellationToken cancellationToken = default)
    {
        // This uses the same whitespace guard as the stoppage overview, so the model never sees an
        // empty BEND DATA section.
        if (string.IsNullOrWhiteSpace(bendDataSummary))
        {
            // This returns before any API call.
            return AISummaryResult.Failed("No bend data provided");
        }

        // The prompt asks for counts and the severity distribution, so the quality of the answer
        // depends on the caller putting those figures in bendDataSummary.
        var fullPrompt = $$"""
            You are summarizing pipeline bends detected during a pig inspection run.

            BEND DATA:
            {{bendDataSummary}}

            Summarize the bends in 2-3 sentences for the Bend Overview section. Cover:
            - Overall bend count and severity distribution
            - Any bends with difficulty indicators (speed changes, vibration, multiple attempts)
            - Notable patterns (clustered bends, severe angles, orientation changes)
            - Assessment of whether the pig navigated bends successfully

            Be concise and actionable. Use plain language suitable for operations personnel.
            """;

        // This uses the same text-only model and 300-token settings as the other overview
        // summaries.
        return await SendRequest("gpt-4o-mini", fullPrompt, null, 300, cancellationToken);
    }

    /// <summary>
    /// Generates an executive summary for the Notable Features & Events section based on structured data.
    /// </summary>
    /// <param name="featuresDataSummary">Text summary of notable features and events (shock events, diameter changes, spacing changes, etc.).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The generated summary result.</returns>
    public async Task<AISummaryResult> GenerateNotableFeaturesOverviewSummaryAsync(string featuresDataSummary, CancellationToken cancellationToken = default)
    {
        // This uses the same whitespace guard as the other structured-data overviews.
        if (string.IsNullOrWhiteSpace(featuresDataSummary))
        {
            // This returns before any API call.
            return AISummaryResult.Failed("No features data provided");
        }

        // The prompt names feature kinds such as diameter, spacing and amplitude changes, which
        // steers the model to group the caller's data under those headings.
        var fullPrompt = $$"""
            You are summarizing notable features and shock events detected during a pipeline pig run.

            NOTABLE FEATURES AND EVENTS DATA:
            {{featuresDataSummary}}

            Summarize the features and events in 2-3 sentences for the Notable Features & Events section. Cover:
            - Types and counts of notable features (diameter changes, spacing changes, amplitude changes)
            - Significant shock events and their potential causes
            - Any patterns suggesting pipeline condition issues (debris fields, rough sections)
            - Priority items that warrant follow-up investigation

            Be concise and actionable. Use plain language suitable for operations and integrity personnel.
            """;

        // This is text-only with the lighter model and a 300-token cap, like the other overview
        // summaries.
        return await SendRequest("gpt-4o-mini", fullPrompt, null, 300, cancellationToken);
    }

    /// <summary>
    /// Tests the connection to the API.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A tuple indicating success and an optional error message.</returns>
    public async Task<(bool Success, string? Error)> TestConnectionAsync(CancellationToken cancellationToken = default)
    {
        // Any exception from the client, including cancellation, becomes a false result here, so
        // callers can treat this as a yes-or-no check.
        try
        {
            // The request uses an empty system prompt instead of the SystemPrompt property, so
            // pipeline context is not sent. The 10-token cap and temperature 0 keep the probe
            // cheap and deterministic.
            var response = await _llmClient.CompleteChatAsync(new LlmRequest
            {
                Model = "gpt-4o-mini",
                SystemPrompt = "",
                UserPrompt = "Reply with only the word 'OK' to confirm connection.",
                MaxTokens = 10,
                Temperature = 0
            }, cancellationToken);
            
            // Success reflects only the client's flag. The reply text is not checked for "OK".
            // When the client reports failure without an error message, a fixed fallback message
            // is returned.
            return response.Success ? (true, null) : (false, response.Error ?? "Empty response from API");
        }
        catch (Exception ex)
        {
            // The raw exception message is passed back without the prefix SendRequest adds.
            return (false, ex.Message);
        }
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// This is the single choke point for all summary requests. images may be null for text-only
    /// prompts. The caller picks the model and token cap, while the system prompt and temperature
    /// are fixed here.
    /// </summary>
    private async Task<AISummaryResult> SendRequest(string model, string userPrompt, List<byte[]>? images, int maxTokens, CancellationToken cancellationToken)
    {
        // This method never lets an exception escape to the caller. Every path ends in an
        // AISummaryResult.
        try
        {
            // Temperature 0.3 keeps the wording fairly consistent between report runs while
            // allowing some phrasing variation. The SystemPrompt property is read here, so
            // pipeline context is included in every summary.
            var response = await _llmClient.CompleteChatAsync(new LlmRequest
            {
                Model = model,
                SystemPrompt = SystemPrompt,
                UserPrompt = userPrompt,
                Images = images,
                MaxTokens = maxTokens,
                Temperature = 0.3f
            }, cancellationToken);

            // A success flag alone is not enough. Content that is null, empty or only whitespace
            // counts as a failure, so a Success result always carries visible text.
            if (response.Success && !string.IsNullOrWhiteSpace(response.Content))
            {
                // The model output is returned unmodified, with no trimming or format checks
                // against the prompt's requested layout.
                return AISummaryResult.Success(response.Content);
            }

            // This covers both a client-reported failure and a successful call with blank content.
            // The latter usually has no Error, so the fallback message applies.
            return AISummaryResult.Failed(response.Error ?? "No response content received from AI");
        }
        catch (OperationCanceledException)
        {
            // This catch must come before the general Exception catch, since
            // OperationCanceledException derives from Exception and would otherwise get the
            // generic message. Cancellation is reported as a Failed result, not rethrown.
            return AISummaryResult.Failed("AI summary generation was cancelled");
        }
        catch (Exception ex)
        {
            // The exception message is prefixed so report text shows where the failure came from.
            // The stack trace and exception type are not kept.
            return AISummaryResult.Failed($"AI summary generation failed: {ex.Message}");
        }
    }

    #endregion

    #region Prompt Templates

    /// <summary>
    /// Prompt templates for each report section type.
    /// </summary>
    public static class SectionPrompts
    {
        /// <summary>
        /// Speed profile chart summary prompt.
        /// </summary>
        public const string SpeedProfile = """
            This chart shows estimated pig velocity over time, derived from weld-to-weld timing using accelerometer-based weld detection. 
            
            The green trace shows raw speed estimates calculated directly from detected weld intervals. The yellow trace shows a median-filtered (smoothed) speed profile that suppresses false weld detections and missed welds.
            
            The left side of the graph represents pig launch, and the right side represents pig receive.
            
            Summarize this speed profile in ONE PARAGRAPH for the Speed Profile section of an automated inspection report. Note:
            - Overall speed range and trends
            - Launch and receive behavior
            - Any stalls, surges, or unusual patterns
            - Data quality observations (noise levels, filtering effectiveness)
            - Whether the run appears hydraulically controlled
            """;

        /// <summary>
        /// Overview (Full Run) chart summary prompt.
        /// </summary>
        public const string OverviewProfile = """
            This chart shows the full-run accelerometer profile from a pipeline inspection pig. The data represents vibration intensity over time as the pig traveled through the pipeline.
            
            Summarize this profile in ONE PARAGRAPH for the Overview section of an automated inspection report. Note:
            - Overall vibration patterns
            - Any distinct sections with different characteristics
            - Notable events (shocks, elevated vibration zones)
            - General data quality
            """;

        /// <summary>
        /// Bend analysis chart summary prompt.
        /// </summary>
        public const string BendAnalysis = """
            This chart shows accelerometer and/or gyroscope data as the pig passed through a pipeline bend. Changes in tilt angle indicate bend orientation (horizontal or vertical).
            
            Summarize the pig's passage through this bend in ONE PARAGRAPH. Note:
            - Entry and exit behavior
            - Any difficulty indicators (speed changes, vibration spikes)
            - Bend severity assessment
            - Any concerns for pipeline integrity
            """;

        /// <summary>
        /// Stoppage analysis chart summary prompt.
        /// </summary>
        public const string StoppageAnalysis = """
            This chart shows sensor data during a pig stoppage event - a period where the pig slowed significantly or stopped moving within the pipeline.
            
            Summarize this stoppage in ONE PARAGRAPH. Note:
            - Duration and severity
            - Likely cause if apparent from data
            - Restart behavior
            - Any concerns for pipeline operations
            """;

        /// <summary>
        /// Vibrational Profile chart summary prompt.
        /// </summary>
        public const string VibrationAnalysis = """
            This chart shows baseline vibration levels along the pipeline, indicating the general roughness or condition of different pipeline sections.
            
            Summarize the vibrational profile in ONE PARAGRAPH. Note:
            - Overall vibration levels
            - Any elevated sections and their characteristics
            - Correlation with other events if apparent
            - Data quality assessment
            """;

        /// <summary>
        /// Operational Conditions section summary prompt.
        /// </summary>
        public const string OperationalConditions = """
            These charts show pressure and/or temperature profiles recorded during a pipeline pig run. The data represents operational conditions as the pig traveled through the pipeline.
            
            Summarize the operational conditions in ONE PARAGRAPH for the Operational Conditions section of an automated inspection report. Note:
            - Overall pressure range and stability
            - Temperature trends (cooling/heating along the run)
            - Any anomalies or sudden changes that may indicate valves, branches, or operational events
            - Whether conditions appear normal for pipeline operations
            """;

        /// <summary>
        /// Operational Conditions section summary prompt for pressure only (temperature data unavailable).
        /// </summary>
        public const string OperationalConditionsPressureOnly = """
            This chart shows the pressure profile recorded during a pipeline pig run. Temperature data was not available for this run.
            
            Summarize the pressure profile in ONE PARAGRAPH for the Operational Conditions section of an automated inspection report. Note:
            - Overall pressure range and stability
            - Any anomalies or sudden changes that may indicate valves, branches, or operational events
            - Whether pressure conditions appear normal for pipeline operations
            """;

        /// <summary>
        /// Operational Conditions section summary prompt for temperature only (pressure data unavailable).
        /// </summary>
        public const string OperationalConditionsTemperatureOnly = """
            This chart shows the temperature profile recorded during a pipeline pig run. Pressure data was not available for this run.
            
            Summarize the temperature profile in ONE PARAGRAPH for the Operational Conditions section of an automated inspection report. Note:
            - Overall temperature range
            - Temperature trends (cooling/heating along the run)
            - Any anomalies that may indicate operational events
            - Whether temperature conditions appear normal
            """;

        /// <summary>
        /// Vibrational Profile section summary prompt.
        /// </summary>
        public const string VibrationProfile = """
            These images show accelerometer and gyroscope profiles from a pipeline pig run, along with vibration baseline data.
            
            The accelerometer profile shows vibration intensity over time - higher values indicate rougher sections or impact events.
            The gyroscope profile shows angular rotation rates - peaks indicate bends, rotations, or directional changes.
            
            {0}
            
            Summarize the vibrational profile in ONE PARAGRAPH for the Vibrational Profile section of an automated inspection report. Note:
            - Overall vibration characteristics throughout the run
            - Any sections with notably different vibration signatures
            - Correlation between accelerometer and gyroscope data
            - Any areas of concern for pipeline integrity
            - General assessment of pipe condition based on vibration patterns
            """;

        /// <summary>
        /// Pig Performance Summary prompt - comprehensive analysis of entire run.
        /// </summary>
        public const string PigPerformanceSummary = """
            You are creating a PIG PERFORMANCE SUMMARY for a pipeline inspection report. This summary must serve three critical purposes:

            1. **PRE-ILI / GAUGE PIG INSURANCE**: If something went wrong, where and why should the operator look?
            2. **ROUTINE CLEANING**: Is the line getting cleaner? Where are debris/interaction zones?
            3. **OPERATIONAL RECORD**: What happened, when, under what conditions?

            ATTACHED IMAGES:
            - Overview plots showing the full run (speed, accelerometer, pressure, gyroscope)
            - Detail plots of significant events (stoppages, high shocks, problem areas)

            STRUCTURED DATA:
            {0}

            ANALYSIS REQUIREMENTS:
            1. **GAUGE PLATE DAMAGE**: If the structured data indicates gauge plate damage was observed:
               - MINOR DEFLECTION: Look for a single impact event or tight restriction that could cause deflection without catastrophic failure
               - MODERATE DAMAGE: Find the significant impact - analyze shock magnitude and what preceded it (debris field? hard bend?)
               - SEVERE DAMAGE: PRIORITY - Identify the exact failure point (look for sudden high-G shock followed by changed vibration baseline), report time and mile marker prominently
            2. If you see evidence of a broken gauge plate (major shock followed by changed vibration behavior), call it out IMMEDIATELY
            3. If there are clusters of shocks/vibration in specific areas, identify them as potential debris fields
            4. Note any stoppages and whether they correlate with features or high vibration
            5. Identify the WORST areas of the pipeline that need attention
            6. Assess overall run success - did the pig complete without major issues?

            IMPORTANT: All distances should be reported in MILES (not feet). The structured data provides distances in miles.

            RESPOND WITH EXACTLY THIS FORMAT:

            **OVERALL ASSESSMENT** (2-3 sentences): Was this a successful run? Major findings at a glance. If gauge plate damage was reported, mention the likely cause.

            **AREAS REQUIRING ACTION** (2-3 sentences): Specific locations needing inspection or follow-up. Include mile markers. For gauge plate damage, prioritize the suspected damage location.

            **KEY FINDINGS:**
            - [Use ⚠️ for items requiring immediate attention - gauge plate damage events should ALWAYS have this]
            - [Include TIME and DISTANCE IN MILES for every finding where available]
            - [Be specific: "High shock at 2:34:15 (mile 2.36) - potential debris impact"]
            - [For gauge plate damage: "⚠️ LIKELY DAMAGE POINT at 1:45:30 (mile 15.2) - 45g shock followed by 20% baseline increase"]
            - [3-7 bullet points maximum]

            **RUN HEALTH SCORE:** [EXCELLENT / GOOD / FAIR / POOR / CRITICAL] with one-line justification
            """;

        /// <summary>
        /// Stoppage Overview summary prompt.
        /// </summary>
        public const string StoppageOverview = """
            You are summarizing pipeline pig stoppage events for an inspection report.

            STOPPAGE DATA:
            {0}

            Summarize the stoppages in 2-3 sentences for the Stoppage Overview section. Cover:
            - Overall assessment (were stoppages problematic or routine?)
            - Worst/longest stoppage and its likely cause if discernible
            - Pattern observations (clustered? spread out? increasing toward end?)
            - Recommendations for operations if any stoppages are concerning

            Be concise and actionable. Use plain language suitable for operations personnel.
            """;

        /// <summary>
        /// Bend Overview summary prompt.
        /// </summary>
        public const string BendOverview = """
            You are summarizing pipeline bends detected during a pig inspection run.

            BEND DATA:
            {0}

            Summarize the bends in 2-3 sentences for the Bend Overview section. Cover:
            - Overall bend count and severity distribution
            - Any bends with difficulty indicators (speed changes, vibration, multiple attempts)
            - Notable patterns (clustered bends, severe angles, orientation changes)
            - Assessment of whether the pig navigated bends successfully

            Be concise and actionable. Use plain language suitable for operations personnel.
            """;

        /// <summary>
        /// Notable Features & Events Overview summary prompt.
        /// </summary>
        public const string NotableFeaturesOverview = """
            You are summarizing notable features and shock events detected during a pipeline pig run.

            NOTABLE FEATURES AND EVENTS DATA:
            {0}

            Summarize the features and events in 2-3 sentences for the Notable Features & Events section. Cover:
            - Types and counts of notable features (diameter changes, spacing changes, amplitude changes)
            - Significant shock events and their potential causes
            - Any patterns suggesting pipeline condition issues (debris fields, rough sections)
            - Priority items that warrant follow-up investigation

            Be concise and actionable. Use plain language suitable for operations and integrity personnel.
            """;
    }

    #endregion
}

/// <summary>
/// Result of an AI summary generation request.
/// </summary>
public class AISummaryResult
{
    /// <summary>
    /// This is true only when built via Success. The private setter means nothing outside this
    /// class can flip it after creation.
    /// </summary>
    public bool IsSuccess { get; private set; }
    /// <summary>
    /// This is non-null only on success. When it comes from SendRequest it is guaranteed to contain
    /// non-whitespace text.
    /// </summary>
    public string? Summary { get; private set; }
    /// <summary>
    /// This is non-null only on failure. Exactly one of Summary and ErrorMessage is set, depending
    /// on which factory built the instance.
    /// </summary>
    public string? ErrorMessage { get; private set; }

    /// <summary>
    /// The private constructor forces all creation through the two factories, which keeps IsSuccess
    /// consistent with which text property is filled.
    /// </summary>
    private AISummaryResult() { }

    /// <summary>
    /// The object initializer can set the private-set properties because it runs inside the class.
    /// No check is made on summary, so validation lies with the caller.
    /// </summary>
    public static AISummaryResult Success(string summary) => new()
    {
        IsSuccess = true,
        Summary = summary
    };

    /// <summary>
    /// ErrorMessage is set and Summary is left null. This is used for input-check failures as well
    /// as request failures.
    /// </summary>
    public static AISummaryResult Failed(string errorMessage) => new()
    {
        IsSuccess = false,
        ErrorMessage = errorMessage
    };
}
