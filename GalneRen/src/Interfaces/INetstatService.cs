/*
 * Contract returning netstat output text for a protocol and address.
 */
namespace GalneRen.Interfaces;

public interface INetstatService
{
    string GetNetStatProcessOutput(string protocol, string address);
}
