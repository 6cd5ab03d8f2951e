/*
 * Hands the command-line arguments to TuiProgram and returns its exit code as the process result.
 */
using CALSAVO.Tui;

return await TuiProgram.RunAsync(args);
