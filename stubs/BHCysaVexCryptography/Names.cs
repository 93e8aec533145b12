// Stand-in for the native crypto library BHCysaVexCryptography.dll.
// Distinguished names <-> CertRdnStruct: each field of the struct is one attribute type (the
// Russian INN, OGRN, SNILS included); attributes without a field go to otherData.
using System;
using System.Collections.Generic;
using System.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;

namespace BHCysaVexCryptography
{
    internal static unsafe class Names
    {
        public static readonly DerObjectIdentifier Inn = new DerObjectIdentifier("1.2.643.3.131.1.1");
        public static readonly DerObjectIdentifier InnLe = new DerObjectIdentifier("1.2.643.100.4");
        public static readonly DerObjectIdentifier Ogrn = new DerObjectIdentifier("1.2.643.100.1");
        public static readonly DerObjectIdentifier OgrnIp = new DerObjectIdentifier("1.2.643.100.5");
        public static readonly DerObjectIdentifier Snils = new DerObjectIdentifier("1.2.643.100.3");

        /// <summary>CertRdnStruct field offsets (in pointers) and their attribute type, in the order a
        /// request's subject is written.</summary>
        private static readonly (DerObjectIdentifier Oid, int Field)[] Fields =
        {
            (X509Name.C, 1),
            (X509Name.ST, 13),
            (X509Name.L, 8),
            (X509Name.Street, 14),
            (X509Name.O, 10),
            (X509Name.OU, 11),
            (X509Name.T, 16),
            (X509Name.CN, 0),
            (X509Name.Surname, 15),
            (X509Name.GivenName, 5),
            (X509Name.Initials, 6),
            (X509Name.EmailAddress, 4),
            (Inn, 7),
            (Ogrn, 9),
            (Snils, 12),
            (X509Name.SerialNumber, 2),
            (X509Name.DC, 3),
            (X509Name.UnstructuredName, 18),
            (X509Name.UnstructuredAddress, 17),
        };

        /// <summary>Fields also filled from a second attribute type when the first is absent.</summary>
        private static readonly (DerObjectIdentifier Oid, int Field)[] Alternates =
        {
            (InnLe, 7),
            (OgrnIp, 9),
        };

        private static readonly HashSet<DerObjectIdentifier> Numeric = new HashSet<DerObjectIdentifier> { Inn, InnLe, Ogrn, OgrnIp, Snils };

        /// <summary>A CertRdnStruct for the name, in the block; returns its pointer.</summary>
        public static nint ToRdn(NativeBlock block, X509Name name)
        {
            var rdn = block.Alloc(sizeof(CertRdnStruct));
            var fields = (nint*)rdn;
            var oids = name.GetOidList();
            var values = name.GetValueList();
            var other = new List<nint>();
            var used = new bool[oids.Count];
            foreach (var table in new[] { Fields, Alternates })
            {
                for (var i = 0; i < oids.Count; i++)
                {
                    if (used[i]) continue;
                    foreach (var (oid, field) in table)
                    {
                        if (!oid.Equals(oids[i]) || fields[field] != 0) continue;
                        fields[field] = block.Utf8(values[i]);
                        used[i] = true;
                        break;
                    }
                }
            }
            for (var i = 0; i < oids.Count; i++)
            {
                if (used[i]) continue;
                other.Add(block.Struct(new CertRdnOtherDataStruct { type = block.Utf8(oids[i].Id), data = block.Utf8(values[i]) }));
            }
            var s = (CertRdnStruct*)rdn;
            s->otherDataCount = other.Count;
            s->otherData = block.Pointers(other);
            return rdn;
        }

        /// <summary>The name a caller's CertRdnStruct describes (UTF-8 strings, empty ones skipped).</summary>
        public static X509Name FromRdn(in CertRdnStruct rdn)
        {
            var oids = new List<DerObjectIdentifier>();
            var values = new List<string>();
            fixed (CertRdnStruct* p = &rdn)
            {
                var fields = (nint*)p;
                foreach (var (oid, field) in Fields)
                {
                    var value = NativeBlock.ReadUtf8(fields[field]);
                    if (string.IsNullOrEmpty(value)) continue;
                    oids.Add(oid);
                    values.Add(value);
                }
            }
            if (rdn.otherDataCount > 0 && rdn.otherData != 0)
            {
                for (var i = 0; i < rdn.otherDataCount; i++)
                {
                    var item = *(CertRdnOtherDataStruct*)((nint*)rdn.otherData)[i];
                    var type = NativeBlock.ReadUtf8(item.type);
                    var value = NativeBlock.ReadUtf8(item.data);
                    if (string.IsNullOrEmpty(type) || string.IsNullOrEmpty(value)) continue;
                    oids.Add(Oids.Parse(type, "name attribute type"));
                    values.Add(value);
                }
            }
            if (oids.Count == 0) throw new StandInException("the subject name is empty");
            return new X509Name(oids, values, new Converter());
        }

        /// <summary>Encodes values as the attribute types want them (INN/OGRN/SNILS NumericString,
        /// C and serialNumber PrintableString, e-mail and DC IA5String, the rest UTF8String).</summary>
        private sealed class Converter : X509NameEntryConverter
        {
            public override Asn1Object GetConvertedValue(DerObjectIdentifier oid, string value)
            {
                if (Numeric.Contains(oid) && value.All(char.IsAsciiDigit)) return new DerNumericString(value);
                if (oid.Equals(X509Name.C) || oid.Equals(X509Name.SerialNumber))
                {
                    if (!DerPrintableString.IsPrintableString(value))
                        throw new StandInException($"'{value}' is not a printable string, as {Oids.Name(oid.Id) ?? oid.Id} needs");
                    return new DerPrintableString(value);
                }
                if (oid.Equals(X509Name.EmailAddress) || oid.Equals(X509Name.DC)) return new DerIA5String(value);
                return new DerUtf8String(value);
            }
        }
    }
}
