/*
 * Serializable ring record: DataContract on the class and DataMember on each property let the
 * data-contract serializers read and write it by property name, with every field text except the
 * isNewer flag.
 */
using System.Runtime.Serialization;

namespace WPPhoneRingPanorama.ViewModels
{
    /// <summary>
    /// 彩铃信息（常规铃音、音乐盒及盒内铃音）
    /// </summary>
    [DataContract]
    public class RingInfoMode
    {
        /// <summary>
        /// Leaves every string property null and isNewer false.
        /// </summary>
        public RingInfoMode()
        {
        }

        /// <summary>
        /// Sets the seven string properties in argument order; isNewer stays false.
        /// </summary>
        public RingInfoMode(string crbtProId, string songName, string singerName, string price, string address, string valiDate, string ringType)
        {
            this.crbtProId = crbtProId;
            this.songName = songName;
            this.singerName = singerName;
            this.price = price;
            this.address = address;
            this.valiDate = valiDate;
            this.ringType = ringType;
        }

        [DataMember()]
        public string crbtProId { get; set; }
        [DataMember()]
        public string songName { get; set; }
        [DataMember()]
        public string singerName { get; set; }
        //价格（分）
        [DataMember()]
        public string price { get; set; }
        //试听地址
        [DataMember()]
        public string address { get; set; }
        [DataMember()]
        public string valiDate { get; set; }
        //铃音类别：1 推荐铃音，5 音乐盒，6 音乐盒内铃音，7 我的铃音
        [DataMember()]
        public string ringType { get; set; }
        //true 新购买的铃音，false 已删除的铃音
        [DataMember()]
        public bool isNewer { get; set; }
    }
}
