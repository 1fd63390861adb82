// Stand-in for Pkcs11Interop 4.x's HighLevelAPI classes, which the project's code is written
// against; only Pkcs11Interop 5.3.0 is served. It holds only the members this project calls, and
// each hands the call on to Pkcs11Interop 5.3.0 (Pkcs11InteropFactories and its interfaces),
// which does the work. Enums and Pkcs11Exception are 5.3.0's own (Net.Pkcs11Interop.Common).
using System;
using System.Collections.Generic;
using System.Linq;
using Net.Pkcs11Interop.Common;

namespace Net.Pkcs11Interop.HighLevelAPI
{
    public class Pkcs11 : IDisposable
    {
        internal static readonly Pkcs11InteropFactories Factories = new Pkcs11InteropFactories();

        private readonly IPkcs11Library _library;

        public Pkcs11(string libraryPath, AppType appType)
        {
            _library = Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Factories, libraryPath, appType);
        }

        public List<Slot> GetSlotList(SlotsType slotsType)
        {
            return _library.GetSlotList(slotsType).Select(slot => new Slot(slot)).ToList();
        }

        public void Dispose()
        {
            _library.Dispose();
        }
    }

    public class Slot
    {
        private readonly ISlot _slot;

        internal Slot(ISlot slot)
        {
            _slot = slot;
        }

        /// <summary>
        /// Returns Pkcs11Interop 5.3.0's ITokenInfo, whereas Slot.GetTokenInfo in 4.x returns its
        /// own TokenInfo class.
        /// </summary>
        public ITokenInfo GetTokenInfo()
        {
            return _slot.GetTokenInfo();
        }

        public Session OpenSession(SessionType sessionType)
        {
            return new Session(_slot.OpenSession(sessionType));
        }
    }

    public class Session : IDisposable
    {
        private readonly ISession _session;

        internal Session(ISession session)
        {
            _session = session;
        }

        public void Login(CKU userType, string pin)
        {
            _session.Login(userType, pin);
        }

        public void Logout()
        {
            _session.Logout();
        }

        public List<ObjectHandle> FindAllObjects(List<ObjectAttribute> attributes)
        {
            return _session.FindAllObjects(Unwrap(attributes)).Select(handle => new ObjectHandle(handle)).ToList();
        }

        public List<ObjectAttribute> GetAttributeValue(ObjectHandle objectHandle, List<CKA> attributes)
        {
            return _session.GetAttributeValue(objectHandle.Handle, attributes).Select(attribute => new ObjectAttribute(attribute)).ToList();
        }

        public ObjectHandle CreateObject(List<ObjectAttribute> attributes)
        {
            return new ObjectHandle(_session.CreateObject(Unwrap(attributes)));
        }

        public byte[] GenerateRandom(int length)
        {
            return _session.GenerateRandom(length);
        }

        public void GenerateKeyPair(Mechanism mechanism, List<ObjectAttribute> publicKeyAttributes, List<ObjectAttribute> privateKeyAttributes, out ObjectHandle publicKeyHandle, out ObjectHandle privateKeyHandle)
        {
            IObjectHandle publicKey, privateKey;
            _session.GenerateKeyPair(mechanism.Value, Unwrap(publicKeyAttributes), Unwrap(privateKeyAttributes), out publicKey, out privateKey);
            publicKeyHandle = new ObjectHandle(publicKey);
            privateKeyHandle = new ObjectHandle(privateKey);
        }

        public byte[] Sign(Mechanism mechanism, ObjectHandle keyHandle, byte[] data)
        {
            return _session.Sign(mechanism.Value, keyHandle.Handle, data);
        }

        public void Dispose()
        {
            _session.Dispose();
        }

        private static List<IObjectAttribute> Unwrap(List<ObjectAttribute> attributes)
        {
            return attributes.Select(attribute => attribute.Value).ToList();
        }
    }

    public class ObjectHandle
    {
        internal readonly IObjectHandle Handle;

        internal ObjectHandle(IObjectHandle handle)
        {
            Handle = handle;
        }
    }

    /// <summary>
    /// Unlike ObjectAttribute in 4.x, which is IDisposable and frees its unmanaged value on
    /// Dispose, this wrapper has no Dispose, so the 5.3.0 attribute it holds is left to that
    /// library.
    /// </summary>
    public class ObjectAttribute
    {
        internal readonly IObjectAttribute Value;

        internal ObjectAttribute(IObjectAttribute value)
        {
            Value = value;
        }

        public ObjectAttribute(CKA type, bool value) : this(Pkcs11.Factories.ObjectAttributeFactory.Create(type, value)) { }

        public ObjectAttribute(CKA type, ulong value) : this(Pkcs11.Factories.ObjectAttributeFactory.Create(type, value)) { }

        public ObjectAttribute(CKA type, string value) : this(Pkcs11.Factories.ObjectAttributeFactory.Create(type, value)) { }

        public ObjectAttribute(CKA type, byte[] value) : this(Pkcs11.Factories.ObjectAttributeFactory.Create(type, value)) { }

        public ObjectAttribute(CKA type, CKO value) : this(Pkcs11.Factories.ObjectAttributeFactory.Create(type, value)) { }

        public ObjectAttribute(CKA type, CKK value) : this(Pkcs11.Factories.ObjectAttributeFactory.Create(type, value)) { }

        public ObjectAttribute(CKA type, CKC value) : this(Pkcs11.Factories.ObjectAttributeFactory.Create(type, value)) { }

        public byte[] GetValueAsByteArray()
        {
            return Value.GetValueAsByteArray();
        }

        public string GetValueAsString()
        {
            return Value.GetValueAsString();
        }
    }

    /// <summary>
    /// Mechanism in 4.x is IDisposable as well; this one is not.
    /// </summary>
    public class Mechanism
    {
        internal readonly IMechanism Value;

        public Mechanism(ulong type)
        {
            Value = Pkcs11.Factories.MechanismFactory.Create(type);
        }

        public Mechanism(CKM type)
        {
            Value = Pkcs11.Factories.MechanismFactory.Create(type);
        }
    }
}
