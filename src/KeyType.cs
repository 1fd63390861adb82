namespace RequestGenerator
{
    /// <summary>
    /// Type of the key pair a request is made for.
    /// </summary>
    enum KeyType
    {
        RSA,
        ECDSA
    }
}
