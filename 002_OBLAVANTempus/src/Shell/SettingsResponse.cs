/*
 * Bundles machine-level and user-level settings into one immutable positional record that compares
 * by value.
 */
using OBLAVAN.Tempus.Config;

namespace OBLAVAN.Tempus.Shell;

public record SettingsResponse(
   MachineSettings MachineSettings, UserSettings UserSettings
);
