namespace RdpAssist.Client.Controller;

/// <summary>一次远程控制会话的对外视图（只有简单值，窗口只认它，不碰其它层的句柄）</summary>
public sealed record ControllerSessionView(string TargetName, bool ViewOnly, bool CanTransfer);
