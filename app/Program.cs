/*
 * Passes the command-line arguments and console output to the start and returns its exit code as
 * the process exit code.
 */
using PigViewAnalytics.App;

return await PigViewStart.RunAsync(args, Console.Out);
