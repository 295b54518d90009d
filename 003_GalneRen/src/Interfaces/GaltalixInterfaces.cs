using System.Net.Http;
using GaltalixCommon.Models;
using GalneRen;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using NLog;

namespace GalneRen.Interfaces;

/// <summary>
/// Generic interface for handling messages to and from different clients like GALTALIX-Extension, Chrome and Firefox.
/// The responsibility of the class which implements this interface is to prepare an "IActionResult" response message and send it to the client.
/// </summary>
public interface IMessageHandler<T>
{
    /// <summary>
    /// Each handler type picks its own response type T. HTTP returns IActionResult and native
    /// messaging returns NativeMessageResponse.
    /// </summary>
    T GaltalixId();
    T Login(string jwt, string environment, string domain, int clientProcessId);
    T Ping(string userId);
    T Logout(string userId);
    T Version();
    
}

/// <summary>
/// Wrapper around the GaltalixBrowserProcess
/// </summary>
public interface IGaltalixBrowserProcess
{
    /// <summary>
    /// Maps the caller's local endpoint to the process that owns the connection.
    /// </summary>
    int FindRequestPid(string clientAddress, string clientPort);
}

/// <summary>
/// Each tuple pairs an HTTP-style status code with the message text. Handlers wrap this pair in
/// their own response type.
/// </summary>
public interface ISessionManagementService
{
    (int statusCode, string responseMessage) HandleLogin(string jwt, string environment, string domain, int clientProcessId);
    (int statusCode, string responseMessage) HandleLogout(string userId);
    (int statusCode, string responseMessage) HandlePing(string userId);
    
}

public interface INetstatService
{
    /// <summary>
    /// Returns the raw netstat output for the given protocol. Callers filter it by the client
    /// address.
    /// </summary>
    string GetNetStatProcessOutput(string protocol, string clientAddress);
}

public interface IEdgeExtensionRegistryValidationService
{
    bool ValidateAndCheckRegistryExtensionUrl(string expectedUpdateUrl, string registryKeyPath, string extensionId);
}

public interface IWindowsRegistry
{
    string GetGaltalixId();
    int GetWindowsCurrentBuildNumber();
    string GetWindowsProductName();
}
