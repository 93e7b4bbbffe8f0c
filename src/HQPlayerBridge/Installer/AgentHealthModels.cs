/*
 * Declares two enums: the steps of manager discovery and the states of a Windows service.
 */
namespace LanlaRia.HQPlayerBridge.Installer;
internal enum ManagerDiscoveryKind { Standby, Searching, SelectionRequired, Initializing, Connected, NoTarget, Unconfirmed }
internal enum WindowsServiceState { Unknown, NotFound, Stopped, Starting, Running, Stopping, CrashLooping }
