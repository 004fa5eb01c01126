namespace Setup
{
    /// <summary>
    /// The SMTP encryption choices, in the order of Ct8Smtp's list.
    /// </summary>
    public enum EncryptionType
    {
        None,
        SSL,
        TLS
    }
}
