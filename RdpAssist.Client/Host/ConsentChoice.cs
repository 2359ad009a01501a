/*
 * The answers to an assistance request: refuse, view only, or control.
 */
namespace RdpAssist.Client.Host;

public enum ConsentChoice
{
    Reject,
    ViewOnly,
    Control,
}
