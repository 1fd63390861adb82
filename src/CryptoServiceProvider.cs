/*
 * Describes one key provider: how its keys are held, an optional DLL file name, whether it
 * supports ECDSA and RSA, and the exact name it is looked up by.
 */
namespace RequestGenerator
{
    class CryptoServiceProvider
    {
        public ContainerType ContainerType { get; private set; }

        public string Dll { get; private set; }

        public bool HasEcdsaSupport { get; private set; }

        public bool HasRsaSupport { get; private set; }

        public string Name { get; private set; }

        public CryptoServiceProvider(
            ContainerType containerType,
            string dll,
            bool hasEcdsaSupport,
            bool hasRsaSupport,
            string name)
        {
            ContainerType = containerType;
            Dll = dll;
            HasEcdsaSupport = hasEcdsaSupport;
            HasRsaSupport = hasRsaSupport;
            Name = name;
        }
    }
}
