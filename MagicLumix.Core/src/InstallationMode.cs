/*
 * Names the two installation modes that console commands are validated against.
 */
namespace MagicLumix.Core;

public enum InstallationMode { Standard, SuperSafe }
