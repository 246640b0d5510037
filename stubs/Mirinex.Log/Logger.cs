/*
 * Stand-in for the maker's own logging library, which is not served: only the members that the
 * library calls. It hands every call on to Microsoft.Extensions.Logging with the console provider,
 * the category taken from the type and the named placeholders filled from the arguments. Every
 * level is shown, and all of it goes to standard error so a caller's own output stays clean.
 */
using System;
using Microsoft.Extensions.Logging;

namespace Mirinex.Log;

/// <summary>
/// A logger for one category, created with <see cref="CreateLogger"/>.
/// </summary>
public class Logger
{
    private static readonly ILoggerFactory _factory = LoggerFactory.Create(builder => builder
        .SetMinimumLevel(LogLevel.Trace)
        .AddSimpleConsole(options => options.SingleLine = true)
        .AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace));

    private readonly ILogger _logger;

    private Logger(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Creates a logger whose category is the full name of the given type.
    /// </summary>
    public static Logger CreateLogger(Type type) => new(_factory.CreateLogger(type));

    /// <summary>Writes a debug message; placeholders such as {port} are filled from args in order.</summary>
    public void Debug(string template, params object?[] args) => _logger.LogDebug(template, args);

    /// <summary>Writes an information message.</summary>
    public void Info(string template, params object?[] args) => _logger.LogInformation(template, args);

    /// <summary>Writes a warning message.</summary>
    public void Warning(string template, params object?[] args) => _logger.LogWarning(template, args);

    /// <summary>Writes an error message.</summary>
    public void Error(string template, params object?[] args) => _logger.LogError(template, args);
}
