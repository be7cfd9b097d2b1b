/*
 * Holds two fixed strings naming the client platform and SDK version.
 */
namespace WPPhoneRingPanorama
{
    /// <summary>
    /// 客户端信息，随请求发送给服务器
    /// </summary>
    public static class AppConfig
    {
        public const string phonetype = "WindowsPhone";
        public const string sdkversion = "7.1";
    }
}
