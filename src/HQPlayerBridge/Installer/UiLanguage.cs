/*
 * Declares the UI language choices, De and En.
 */
namespace LanlaRia.HQPlayerBridge.Installer;
internal enum UiLanguage { De, En }
