namespace RequestGenerator
{
    /// <summary>
    /// Where a provider keeps its keys: on a token reached through its PKCS#11 library, or in a
    /// Windows provider.
    /// </summary>
    enum ContainerType
    {
        PKCS11,
        Windows
    }
}
