/*
 * Derives the machine ID from the Windows MachineGuid (HKLM\SOFTWARE\Microsoft\Cryptography,
 * 64-bit view), hashed with SHA-256 and shown as four groups of four hex digits. When the GUID
 * cannot be read, the machine name stands in and IsMachineIdReliable is false, so LicenseService
 * does not treat a changed ID as another machine. The ID is read once per run and never changes
 * while the app runs, so LicenseService's code check always sees the same value.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Lantanix.Prompter.Core.Interfaces;
using Microsoft.Win32;

namespace Lantanix.Prompter.UI.Services;

/// <summary>
/// Сервіс Machine ID (хеш MachineGuid Windows у форматі XXXX-XXXX-XXXX-XXXX)
/// </summary>
public class HardwareIdService : IHardwareIdService
{
    private readonly string _machineId;

    /// <summary>
    /// Читає MachineGuid; без нього бере ім'я комп'ютера
    /// </summary>
    public HardwareIdService()
    {
        string? machineGuid = ReadMachineGuid();
        IsMachineIdReliable = !string.IsNullOrWhiteSpace(machineGuid);
        _machineId = Format(IsMachineIdReliable ? machineGuid!.Trim() : Environment.MachineName);
    }

    /// <summary>
    /// False when the machine name stood in for the MachineGuid.
    /// </summary>
    public bool IsMachineIdReliable { get; }

    /// <summary>
    /// Machine ID у форматі XXXX-XXXX-XXXX-XXXX
    /// </summary>
    public string GetMachineId() => _machineId;

    /// <summary>
    /// True when the stored ID is this machine's ID.
    /// </summary>
    public bool ValidateMachineId(string storedMachineId)
        => string.Equals(storedMachineId?.Trim(), _machineId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// One line for the activation request: product, version and machine ID.
    /// </summary>
    public string GenerateActivationRequest()
        => $"LantaNix Prompter {AppInfo.Version}; Machine ID: {_machineId}";

    private static string? ReadMachineGuid()
    {
        if (!OperatingSystem.IsWindows())
            return null;

        try
        {
            using RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey? key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string;
        }
        catch (Exception ex)
        {
            AppLog.Warning("License", "MachineGuid could not be read; the machine name is used", ex);
            return null;
        }
    }

    /// <summary>
    /// SHA-256 of the source text; the first 8 bytes as XXXX-XXXX-XXXX-XXXX (upper-case hex).
    /// </summary>
    private static string Format(string source)
    {
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(source));
        string hex = Convert.ToHexString(hash, 0, 8);
        return $"{hex.Substring(0, 4)}-{hex.Substring(4, 4)}-{hex.Substring(8, 4)}-{hex.Substring(12, 4)}";
    }
}
