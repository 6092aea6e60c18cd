/* Stand-in for Windows' wininet.dll (WinINet), which this machine lacks: only the one call
   HttpHelper.GetResponse makes. There is no WinINet URL cache here, so no entry is removed. */
int DeleteUrlCacheEntry(const char *url)
{
    (void)url;
    return 0; /* FALSE: no such cache entry */
}
