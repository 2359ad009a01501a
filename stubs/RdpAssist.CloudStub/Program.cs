// 云端替身：产品云端服务器的简化替代品（不是真正的云端），仅供本地调试与测试。
using RdpAssist.CloudStub;

CloudStub.Create(args).Run();
