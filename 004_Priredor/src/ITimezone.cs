namespace Priredor
{
    // 装的时候记下原来的时区，连上以后换成线路所在地的，让"网络时间"那条链把系统时钟带过去。
    // 只给出 IANA 名字，不让外面碰 TimeZoneInfo。
    public interface ITimezone
    {
        // 只动刚装上时没手动改过的值。
        void Apply(string iana);
        // 只还原当初改过的值。
        void Restore();
    }
}
