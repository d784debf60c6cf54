namespace ViewerApp
{
    /// <summary>
    /// Unset fields default to None, the zero member; Socks5 is 4.
    /// </summary>
    enum ProxyTypeEnum
    {
        None,
        System,
        Http,
        NTLM,
        Socks5
    };
}
