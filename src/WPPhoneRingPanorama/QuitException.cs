/*
 * Quit never returns: it always throws a new QuitException without a message.
 */
using System;

namespace WPPhoneRingPanorama
{
    /// <summary>
    /// 退出程序：抛出后不做处理，程序随之结束
    /// </summary>
    public class QuitException : Exception
    {
        public static void Quit()
        {
            throw new QuitException();
        }
    }
}
