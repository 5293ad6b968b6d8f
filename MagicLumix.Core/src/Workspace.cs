/*
 * Names the workspace sections, the phases of the install/uninstall wizard and of the camera
 * tester, and which of the two camera operations the wizard runs.
 */
namespace MagicLumix.Core;

public enum WorkspaceSection { Welcome, ActivatePro, Card, Activate, Tester, Help, Updates }

public enum ActivationPhase { Connect, WaitingForCamera, Checking, NeedsCard, Reconnect, Installing, VerifyReconnect, VerifyingStorage, Recovery, Active, Found, Removed }

public enum TesterPhase { Idle, Reading, Read, Armed, Running, AskScreen, ShowingBars, Done }

public enum CameraOperation { Install, Uninstall }
