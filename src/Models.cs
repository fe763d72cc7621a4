namespace BrivoLio
{
    enum Level { Info, Suspicious, Found }
}
