/*
 * Pairs a restart-handoff flag with the application's argument array as one value.
 */
namespace EvriTro.Services
{
    public readonly record struct StartupArgs(bool IsRestartHandoff, string[] AppArgs);
}
