/*
 * Turns native certificate, revocation and crypto-provider structures into managed objects that
 * are easier to display and inspect. Each constructor takes a structure already read from
 * unmanaged memory and follows its pointer fields. Arrays arrive as a block of pointers: the code
 * copies that block with Marshal.Copy, then reads each target with PtrToStructure or a string
 * conversion. Wrappers nest, so CertReqInfoForCard builds CertExtensionsClass, which builds
 * CrlDistrPointsClass, AuthInfoAccessClass and the others. A null pointer or zero count leaves the
 * matching property null rather than empty, and of these types only CryptoProvEx calls into native
 * code and frees what it gets back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using CYSAVEX.RALMEDEX.ClientCore.Class.Common;
using CYSAVEX.RALMEDEX.ClientCore.Class;

namespace CYSAVEX.RALMEDEX.ClientCore.Class
{
    public partial class NATIVE
    {
        #region Клас для отображения статуса отзыва сертификата

        /// <summary>
        /// Holds the status code, the fail-info code and the status text lines of a revocation
        /// check. StatusString is created only when both the count and the pointer are non-zero, so
        /// callers must expect null rather than an empty list.
        /// </summary>
        public class RevokeStatusInfoClass
        {
            public int Status { get; private set; }
            public List<string> StatusString { get; }
            public int FailInfo { get; private set; }

            public RevokeStatusInfoClass(RevokeStatusInfo revokeStatusInfo)
            {
                this.Status = revokeStatusInfo.status;
                if (revokeStatusInfo.statusStringCount != 0 && IntPtr.Zero != revokeStatusInfo.statusString)
                {
                    // statusString points to an array of string pointers, not to the text itself.
                    // The pointers are copied first and each one is then converted; a count of 3
                    // reads three pointer-sized slots.
                    IntPtr[] ptrStatusStr = new IntPtr[revokeStatusInfo.statusStringCount];
                    Marshal.Copy(revokeStatusInfo.statusString, ptrStatusStr, 0, revokeStatusInfo.statusStringCount);

                    this.StatusString = new List<string>();
                    foreach (IntPtr str in ptrStatusStr)
                    {
                        this.StatusString.Add(CORE_Static.PtrToStringAuto(str));
                    }
                }

                this.FailInfo = revokeStatusInfo.failInfo;
            }
        }

        #endregion

        #region Класс для структуры описывающей криптопровайдер.

        /// <summary>
        /// Managed copy of one algorithm entry from a crypto provider. The parameterless form is
        /// the placeholder CryptoProvEx starts with before any provider data is read.
        /// </summary>
        public class CpAlgInfoClass
        {
            public string AlgOid;
            public int AlgId;
            public int AlgType;
            public int DwDefaultLen;
            public int DwMinLen;
            public int DwMaxLen;
            public string SzName;
            public string SzLongName;

            /// <summary>
            /// Конструктор для инициализации структуры "CPAlgInfoClass" (список поддерживаемых алгоритмов в КП).
            /// </summary>
            public CpAlgInfoClass()
            {
                // All three strings are set to empty through one chained assignment, so ToString
                // on a placeholder returns an empty string, not the fallback text.
                AlgOid = SzName = SzLongName = string.Empty;
                AlgId = 0;
                this.AlgType = 0;
                //Значения по умолчанию, т.к. эти параметры не передаются
                DwDefaultLen = 512;
                DwMinLen = 512;
                DwMaxLen = 512;
            }

            /// <summary>
            /// Заполняет поля из структуры (см. также структура CpAlgInfo).
            /// </summary>
            public CpAlgInfoClass(CpAlgInfo cPAlgInfo)
            {
                // Unlike the parameterless constructor, this one leaves AlgOid, SzName and
                // SzLongName null when their pointers are zero. ToString then returns the fallback
                // text.
                if (IntPtr.Zero != cPAlgInfo.algOID)
                {
                    AlgOid = Marshal.PtrToStringAnsi(cPAlgInfo.algOID);
                }

                if (IntPtr.Zero != cPAlgInfo.szName)
                {
                    SzName = Marshal.PtrToStringAnsi(cPAlgInfo.szName);
                }

                if (IntPtr.Zero != cPAlgInfo.szLongName)
                {
                    SzLongName = Marshal.PtrToStringAnsi(cPAlgInfo.szLongName);
                }

                // Numeric fields are copied as they are, so the 512 defaults from the other
                // constructor never apply here.
                AlgId = cPAlgInfo.algID;
                this.AlgType = cPAlgInfo.algType;
                DwDefaultLen = cPAlgInfo.dwDefaultLen;
                DwMinLen = cPAlgInfo.dwMinLen;
                DwMaxLen = cPAlgInfo.dwMaxLen;
            }

            public override string ToString()
            {
                // The fallback is returned only for null. An empty SzName, as in the placeholder,
                // is returned as it is.
                return SzName ?? "Неизвестный механизм";
            }
        }

        #endregion

        #region Класс для отображения хешей информации о сертификате

        /// <summary>
        /// Copies the name hash and the key hash out of native memory into managed arrays. Each
        /// array is created only when its pointer is non-zero and its length is above zero, so a
        /// missing hash is null. For example, cbNameHash of 32 gives a 32-byte array filled from
        /// pbNameHash.
        /// </summary>
        public class CertIdHashValuesClass
        {
            public byte[] CertNameHash { get; }
            public byte[] CertKeyHash { get; }

            public CertIdHashValuesClass(CertIdHashValues certIdHash)
            {
                if (IntPtr.Zero != certIdHash.pbNameHash && certIdHash.cbNameHash != 0)
                {
                    CertNameHash = new byte[certIdHash.cbNameHash];
                    Marshal.Copy(certIdHash.pbNameHash, CertNameHash, 0, certIdHash.cbNameHash);
                }

                if (IntPtr.Zero != certIdHash.pbKeyHash && certIdHash.cbKeyHash != 0)
                {
                    CertKeyHash = new byte[certIdHash.cbKeyHash];
                    Marshal.Copy(certIdHash.pbKeyHash, CertKeyHash, 0, certIdHash.cbKeyHash);
                }
            }
        }

        #endregion

        #region Класс для отображения информации полученной из списка отозванных сертификатов

        /// <summary>
        /// Wraps the three optional CRL extensions. Each property stays null when its pointer is
        /// zero, and each non-null pointer is read as its own structure before being wrapped.
        /// </summary>
        public class CrlExtensionsClass
        {
            public CrlNumberClass CrlNumber { get; private set; }
            public DeltaCrlIndicatorClass DeltaCrlIndicator { get; private set; }
            public CrlDistrPointsClass FreshestCrl { get; private set; }

            public CrlExtensionsClass(CrlExtensionsStruct crlExs)
            {
                if (IntPtr.Zero != crlExs.crlNumber)
                {
                    CrlNumberStruct crlNumberStr = (CrlNumberStruct)Marshal.PtrToStructure(crlExs.crlNumber,
                        typeof(CrlNumberStruct));
                    CrlNumber = new CrlNumberClass(crlNumberStr);
                }

                if (IntPtr.Zero != crlExs.deltaCRLIndicator)
                {
                    DeltaCrlIndicatorStruct deltaCrlIndicatorStr =
                        (DeltaCrlIndicatorStruct)Marshal.PtrToStructure(crlExs.deltaCRLIndicator,
                            typeof(DeltaCrlIndicatorStruct));
                    DeltaCrlIndicator = new DeltaCrlIndicatorClass(deltaCrlIndicatorStr);
                }

                if (IntPtr.Zero != crlExs.freshestCRL)
                {
                    CrlDistrPoints freshCrlStruct =
                        (CrlDistrPoints)Marshal.PtrToStructure(crlExs.freshestCRL, typeof(CrlDistrPoints));
                    // The freshest-CRL extension has the same layout as a distribution-points
                    // list, so it reuses CrlDistrPointsClass.
                    FreshestCrl = new CrlDistrPointsClass(freshCrlStruct);
                }
            }
        }

        #endregion

        #region Класс для параметров криптопровайдера

        /// <summary>
        /// Text-only view of one provider algorithm, used for listing. Pointers are not checked
        /// here; Marshal.PtrToStringAnsi returns null for IntPtr.Zero, so a missing name or OID
        /// becomes a null property.
        /// </summary>
        public class CryptoProvParams
        {
            public string Name { get; set; }
            public string LongName { get; set; }
            public string AlgId { get; set; }
            public string AlgInfo { get; set; }
            public string AlgTypeParam { get; set; }
            public string Len { get; set; }

            public CryptoProvParams(CpAlgInfo provAlgInfo)
            {
                Name = Marshal.PtrToStringAnsi(provAlgInfo.szName);
                LongName = Marshal.PtrToStringAnsi(provAlgInfo.szLongName);
                // Numbers are formatted with the invariant culture, so the text does not depend on
                // the user's regional settings.
                AlgId = provAlgInfo.algID.ToString(CultureInfo.InvariantCulture);
                AlgInfo = Marshal.PtrToStringAnsi(provAlgInfo.algOID);
                AlgTypeParam = provAlgInfo.algType.ToString(CultureInfo.InvariantCulture);
                // Only the default key length is carried over; the minimum and maximum lengths are
                // not part of this view.
                Len = provAlgInfo.dwDefaultLen.ToString(CultureInfo.InvariantCulture);
            }
        }

        #endregion

        #region Класс описывающий список контейнеров доступных в криптопровайдере

        /// <summary>
        /// Lists a provider's key containers and algorithms, sorted into a general list, a list of
        /// signature algorithms with parameters, and one key-generation entry. Both constructors
        /// run InitValues first, so every property is non-null even when the provider returns
        /// nothing.
        /// </summary>
        public class CryptoProvEx
        {
            public List<string> Containers { get; set; }
            public List<CryptoProvParams> CryptoProvPar { get; set; }
            public CpAlgInfoClass OpenKeyAlgApi { get; set; }
            public List<CpAlgInfoClass> OpenKeyAlListPkcs { get; set; }

            /// <summary>
            /// Requires InitValues to have run, since it only appends to the lists and would hit
            /// null lists otherwise. Containers are read first, then algorithms.
            /// </summary>
            private void InitParams(CryptoProvParam provParam)
            {
                // containerNames is an array of containerCount string pointers. Each one is
                // converted in order, so Containers keeps the provider's ordering.
                int cContainers = (int)provParam.containerCount;

                if (cContainers != 0)
                {
                    IntPtr[] containersPtr = new IntPtr[cContainers];
                    Marshal.Copy(provParam.containerNames, containersPtr, 0, cContainers);

                    for (int i = 0; i < cContainers; i++)
                    {
                        Containers.Add(CORE_Static.PtrToStringAuto(containersPtr[i]));
                    }
                }

                // With no algorithms the method returns here, so CryptoProvPar and
                // OpenKeyAlListPkcs stay empty and OpenKeyAlgApi keeps its placeholder.
                int algInfoCount = (int)provParam.algCount;
                if (algInfoCount == 0)
                {
                    return;
                }

                // Like the container list, algInfo is an array of pointers, each to one CpAlgInfo
                // structure.
                IntPtr[] algInfoPtrList = new IntPtr[algInfoCount];
                Marshal.Copy(provParam.algInfo, algInfoPtrList, 0, algInfoCount);

                for (int i = 0; i < algInfoCount; i++)
                {
                    // Every entry is read into a managed structure before it is classified by
                    // algType.
                    CpAlgInfo algInfo = (CpAlgInfo)Marshal.PtrToStructure(algInfoPtrList[i], typeof(CpAlgInfo));
                    // Отображение алгоритмов в лог-файл
                    CORE_Static.Logger(algInfo.dwMaxLen + " " + algInfo.dwMaxLen + "Type " + algInfo.algType,
                        "C:\\\\UcLog.txt");

                    // Параметры, необходимые для генерации ключей в зависимости от типа КП                          
                    if (algInfo.algType == (int)CpAlgInfo.enumCP_ALG_INFO_TYPE.cpAlgInfoTypeKeyWithParams)
                    {
                        // A key-with-parameters entry replaces the placeholder from InitValues.
                        OpenKeyAlgApi = new CpAlgInfoClass(algInfo);
                        // If more than one key-with-parameters entry appears, each one overwrites
                        // the previous, so the last one is kept.
                        CORE_Static.Logger(algInfo.dwMaxLen + " After" + algInfo.dwMaxLen, "C:\\\\UcLog.txt");
                        // This entry is not added to CryptoProvPar or OpenKeyAlListPkcs; the entries
                        // after it are.
                        continue;
                    }

                   
                    // Example: entries typed [sign-with-params, key-with-params, other] give
                    // OpenKeyAlListPkcs one item, OpenKeyAlgApi the second entry, and
                    // CryptoProvPar two items, the first and the third.
                    if (algInfo.algType == (int)CpAlgInfo.enumCP_ALG_INFO_TYPE.cpAlgInfoTypeSignWithParams)
                    {
                        OpenKeyAlListPkcs.Add(new CpAlgInfoClass(algInfo));
                    }

                    // Signature entries reach this line as well, so they appear both in
                    // OpenKeyAlListPkcs and in CryptoProvPar.
                    CryptoProvPar.Add(new CryptoProvParams(algInfo));
                }
            }

            /// <summary>
            /// Builds from a structure the caller already holds. The native memory behind its
            /// pointers is only read here and stays the caller's to free.
            /// </summary>
            public CryptoProvEx(CryptoProvParam provParam)
            {
                InitValues();
                InitParams(provParam);
            }

            /// <summary>
            /// Asks the native side for the named provider's parameters, then fills the object from
            /// them. On failure the object keeps the empty lists and the placeholder from
            /// InitValues, and no exception is thrown.
            /// </summary>
            public CryptoProvEx(string name)
            {
                IntPtr providerParamPtr = IntPtr.Zero;
                // The name buffer is released with Marshal.FreeHGlobal on both the failure path
                // and the success path.
                IntPtr provName = CORE_Static.GetPtr(name);
                // This runs before the native call, so the early return below still leaves
                // non-null, empty collections.
                InitValues();

                // When the call fails, providerParamPtr was not turned into a structure, so only
                // the name buffer is released.
                if (!NATIVE.GetCryptoProvParam(provName, ref providerParamPtr))
                {
                    Marshal.FreeHGlobal(provName);
                    return;
                }

                CryptoProvParam provParam =
                    (CryptoProvParam)Marshal.PtrToStructure(providerParamPtr, typeof(CryptoProvParam));

                // InitParams copies every container name and algorithm into managed objects before
                // the native block is handed back to FreeCryptoProvParam below.
                InitParams(provParam);

                Marshal.FreeHGlobal(provName);
                // The pointer is passed by ref, so the native side can change the caller's
                // variable while releasing the block.
                NATIVE.FreeCryptoProvParam(ref providerParamPtr);
            }

            /// <summary>
            /// Resets all four properties to empty lists and a placeholder algorithm. Both
            /// constructors rely on this before anything is added.
            /// </summary>
            private void InitValues()
            {
                Containers = new List<string>();
                CryptoProvPar = new List<CryptoProvParams>();
                OpenKeyAlgApi = new CpAlgInfoClass();
                OpenKeyAlListPkcs = new List<CpAlgInfoClass>();
            }
        }

        #endregion

        #region Класс для наполнения InfoAccess, которые используются при генерации сертификата

        /// <summary>
        /// Wraps an authority information access extension: a list of access descriptions plus the
        /// critical flag. AccessDescriptions is null when the pointer is zero or the count is zero.
        /// </summary>
        public class AuthInfoAccessClass
        {
            public List<AuthAccessDestriptionClass> AccessDescriptions { get; }
            public bool FCritical { get; private set; }

            public AuthInfoAccessClass(AuthInfoAccess authInfoAccess)
            {
                // destrCount pointers are copied, and each one points to a separate
                // AuthAccessDestription structure, which is read and wrapped in order.
                if (IntPtr.Zero != authInfoAccess.accessDestr && authInfoAccess.destrCount != 0)
                {
                    IntPtr[] accessDescrPtr = new IntPtr[authInfoAccess.destrCount];
                    Marshal.Copy(authInfoAccess.accessDestr, accessDescrPtr, 0, (int)authInfoAccess.destrCount);

                    AccessDescriptions = new List<AuthAccessDestriptionClass>();

                    foreach (IntPtr accessDescr in accessDescrPtr)
                    {
                        AuthAccessDestription authAccessDestription =
                            (AuthAccessDestription)Marshal.PtrToStructure(accessDescr,
                                typeof(AuthAccessDestription));
                        AccessDescriptions.Add(new AuthAccessDestriptionClass(authAccessDestription));
                    }
                }

                // The critical flag is copied even when there are no descriptions.
                FCritical = authInfoAccess.fCritical;
            }
        }

        #endregion

        #region Класс для наполнения описания информации о сертификате (что именно указано в деталях)

        /// <summary>
        /// One access method and location pair, each stored as a string. A zero pointer leaves its
        /// property null.
        /// </summary>
        public class AuthAccessDestriptionClass
        {
            public string AccessMethod { get; private set; }
            public string AccessLocation { get; private set; }

            public AuthAccessDestriptionClass(AuthAccessDestription authAccessDestription)
            {
                if (IntPtr.Zero != authAccessDestription.accessMethod)
                {
                    AccessMethod = CORE_Static.PtrToStringAuto(authAccessDestription.accessMethod);
                }

                if (IntPtr.Zero != authAccessDestription.accessLocation)
                {
                    AccessLocation = CORE_Static.PtrToStringAuto(authAccessDestription.accessLocation);
                }
            }
        }

        #endregion

        #region Класс для отображения точки распределения при проверке сертификата

        /// <summary>
        /// Wraps a list of CRL distribution points with the critical flag. Only the pointer is
        /// checked: a non-zero pointer with a count of zero gives an empty Points list, while a
        /// zero pointer leaves Points null.
        /// </summary>
        public class CrlDistrPointsClass
        {
            public List<DistrPointClass> Points { get; }
            public bool FCritical { get; private set; }

            public CrlDistrPointsClass(CrlDistrPoints crlPointsStruct)
            {
                if (IntPtr.Zero != crlPointsStruct.distrPoint)
                {
                    IntPtr[] pointsRef = new IntPtr[crlPointsStruct.pointsCount];
                    Marshal.Copy(crlPointsStruct.distrPoint, pointsRef, 0, (int)crlPointsStruct.pointsCount);

                    Points = new List<DistrPointClass>();

                    // pointsCount pointers are copied into pointsRef, and each one is read as a
                    // DistrPoint structure, in order.
                    for (int pointId = 0; pointId < crlPointsStruct.pointsCount; pointId++)
                    {
                        DistrPoint distrPoint = (DistrPoint)Marshal.PtrToStructure(pointsRef[pointId], typeof(DistrPoint));
                        Points.Add(new DistrPointClass(distrPoint));
                    }
                }

                // Copied whether or not any points were present.
                FCritical = crlPointsStruct.fCritical;
            }
        }

        #endregion

        #region Класс для наполнения расширений сертификата

        /// <summary>
        /// Managed view of all certificate extensions the native side parses. Each pointer in
        /// CertExtensionsStruct is checked and read separately, so any mix of extensions can be
        /// present. Missing ones leave their property null, and the same class serves both issued
        /// certificates and requests.
        /// </summary>
        public class CertExtensionsClass
        {
            public EnhancedKeyUsage Eku { get; private set; }
            public KeyUsage Ku { get; private set; }
            public CrlDistrPointsClass CrlPoints { get; private set; }
            public CrlDistrPointsClass DeltaCrlPoints { get; private set; }
            public AuthInfoAccessClass AuthInfoAccessSyntax { get; private set; }
            public CertPoliciesClass CrtPolicies { get; private set; }
            public SubjectSignToolClass SubSignTool { get; private set; }
            public IssuerSignToolClass IsSignTool { get; private set; }
            public SubjectAltNameClass SubAltName { get; private set; }
            public BasicConstraintsClass BscConstraints { get; }
            public AuthKeyIdentifierClass AuKeyIdentifier { get; }
            public SubjectKeyIdentifierClass SubjKeyIdentifier { get; }
            public PolConstraintsClass PolicyConstraints { get; }
            public PolicyMappingsClass PlcMappings { get; }
            public InhibitAnyPolicyClass InAnyPolicy { get; private set; }

            public bool OcspNoCheck { get; private set; }
            public bool SoaIdentifier { get; private set; }

            public List<NotInterpretedCertExtClass> NotInterpretedCertExts { get; }

            public CertExtensionsClass(CertExtensionsStruct certExStruct)
            {
                if (IntPtr.Zero != certExStruct.eku)
                {
                    EnhancedKeyUsageStruct ekuStruct =
                        (EnhancedKeyUsageStruct)Marshal.PtrToStructure(certExStruct.eku,
                            typeof(EnhancedKeyUsageStruct));
                    Eku = new EnhancedKeyUsage(ekuStruct);
                }

                if (IntPtr.Zero != certExStruct.ku)
                {
                    KeyUsageStruct kuStruct =
                        (KeyUsageStruct)Marshal.PtrToStructure(certExStruct.ku, typeof(KeyUsageStruct));
                    Ku = new KeyUsage(kuStruct);
                }

                if (IntPtr.Zero != certExStruct.crlPoints)
                {
                    CrlDistrPoints crlPointsStruct =
                        (CrlDistrPoints)Marshal.PtrToStructure(certExStruct.crlPoints, typeof(CrlDistrPoints));
                    // The regular and the delta distribution points share one layout and are
                    // wrapped by the same class.
                    CrlPoints = new CrlDistrPointsClass(crlPointsStruct);
                }

                if (IntPtr.Zero != certExStruct.deltaCrlPoints)
                {
                    CrlDistrPoints deltaPointStruct =
                        (CrlDistrPoints)Marshal.PtrToStructure(certExStruct.deltaCrlPoints, typeof(CrlDistrPoints));
                    DeltaCrlPoints = new CrlDistrPointsClass(deltaPointStruct);
                }

                if (IntPtr.Zero != certExStruct.authInfoAccess)
                {
                    AuthInfoAccess infoAccessStruct =
                        (AuthInfoAccess)Marshal.PtrToStructure(certExStruct.authInfoAccess, typeof(AuthInfoAccess));
                    AuthInfoAccessSyntax = new AuthInfoAccessClass(infoAccessStruct);
                }

                if (IntPtr.Zero != certExStruct.subjectSignTool)
                {
                    SubjectSignTool subjectSignToolStruct =
                        (SubjectSignTool)Marshal.PtrToStructure(certExStruct.subjectSignTool, typeof(SubjectSignTool));
                    SubSignTool = new SubjectSignToolClass(subjectSignToolStruct);
                }

                if (IntPtr.Zero != certExStruct.issuerSignTool)
                {
                    IssuerSignTool issuerSignToolStruct =
                        (IssuerSignTool)Marshal.PtrToStructure(certExStruct.issuerSignTool, typeof(IssuerSignTool));
                    IsSignTool = new IssuerSignToolClass(issuerSignToolStruct);
                }

                if (IntPtr.Zero != certExStruct.subjectAltName)
                {
                    SubjectAlternativeName subAltNameStruct =
                        (SubjectAlternativeName)Marshal.PtrToStructure(certExStruct.subjectAltName,
                            typeof(SubjectAlternativeName));
                    SubAltName = new SubjectAltNameClass(subAltNameStruct);
                }

                if (IntPtr.Zero != certExStruct.certPolicies)
                {
                    CertPolicies certPolStruct =
                        (CertPolicies)Marshal.PtrToStructure(certExStruct.certPolicies, typeof(CertPolicies));
                    CrtPolicies = new CertPoliciesClass(certPolStruct);
                }

                if (IntPtr.Zero != certExStruct.basicConstraints)
                {
                    BasicConstraints bscConstraints =
                        (BasicConstraints)Marshal.PtrToStructure(certExStruct.basicConstraints,
                            typeof(BasicConstraints));
                    BscConstraints = new BasicConstraintsClass(bscConstraints);
                }

                if (IntPtr.Zero != certExStruct.authKeyIdentifier)
                {
                    AuthKeyIdentifier authKeyIdentifierStruct =
                        (AuthKeyIdentifier)Marshal.PtrToStructure(certExStruct.authKeyIdentifier,
                            typeof(AuthKeyIdentifier));
                    AuKeyIdentifier = new AuthKeyIdentifierClass(authKeyIdentifierStruct);
                }

                if (IntPtr.Zero != certExStruct.subjKeyIdentifier)
                {
                    SubjectKeyIdentifier subjectKeyIdStruct =
                        (SubjectKeyIdentifier)Marshal.PtrToStructure(certExStruct.subjKeyIdentifier,
                            typeof(SubjectKeyIdentifier));
                    SubjKeyIdentifier = new SubjectKeyIdentifierClass(subjectKeyIdStruct);
                }

                if (IntPtr.Zero != certExStruct.policyConstraints)
                {
                    PolConstraints polConstraintsStruct =
                        (PolConstraints)Marshal.PtrToStructure(certExStruct.policyConstraints,
                            typeof(PolConstraints));
                    this.PolicyConstraints = new PolConstraintsClass(polConstraintsStruct);
                }

                if (IntPtr.Zero != certExStruct.policyMappings)
                {
                    PolicyMappings policyMappingsStruct =
                        (PolicyMappings)Marshal.PtrToStructure(certExStruct.policyMappings,
                            typeof(PolicyMappings));
                    this.PlcMappings = new PolicyMappingsClass(policyMappingsStruct);
                }

                if (IntPtr.Zero != certExStruct.inhibitAnyPolicy)
                {
                    InhibitAnyPolicy inhibitAnyPolicyStruct =
                        (InhibitAnyPolicy)Marshal.PtrToStructure(certExStruct.inhibitAnyPolicy,
                            typeof(InhibitAnyPolicy));
                    this.InAnyPolicy = new InhibitAnyPolicyClass(inhibitAnyPolicyStruct);
                }

                // These two extensions carry no content here; only whether their pointer is
                // non-zero is kept, as a flag.
                OcspNoCheck = IntPtr.Zero != certExStruct.ocspNoCheck;
                SoaIdentifier = IntPtr.Zero != certExStruct.sOAIdentifier;

                // Extensions the native side did not decode arrive as an array of notIntExtSize
                // pointers. The list stays null when the pointer is zero or the size is zero.
                if (IntPtr.Zero != certExStruct.notInterpretedCertExts && certExStruct.notIntExtSize != 0)
                {
                    IntPtr[] notInterpretedCertExtPtr = new IntPtr[certExStruct.notIntExtSize];
                    Marshal.Copy(certExStruct.notInterpretedCertExts, notInterpretedCertExtPtr, 0,
                        (int)certExStruct.notIntExtSize);

                    NotInterpretedCertExts = new List<NotInterpretedCertExtClass>();
                    foreach (IntPtr notInterpretedExtPtr in notInterpretedCertExtPtr)
                    {
                        NotInterpretedCertExt notInterpretedCertExt =
                            (NotInterpretedCertExt)Marshal.PtrToStructure(notInterpretedExtPtr,
                                typeof(NotInterpretedCertExt));
                        NotInterpretedCertExts.Add(new NotInterpretedCertExtClass(notInterpretedCertExt));
                    }
                }
            }
        }

        #endregion

        #region Класс наполнения расширяемого ключевого назначения

        /// <summary>
        /// Extended key usage values as strings, plus the critical flag. As with distribution
        /// points, only the pointer is checked, so a count of zero with a non-zero pointer yields
        /// an empty list.
        /// </summary>
        public class EnhancedKeyUsage
        {
            public List<string> EnhancedValue { get; }
            public bool Critical { get; private set; }

            public EnhancedKeyUsage(EnhancedKeyUsageStruct ekuStruct)
            {
                if (IntPtr.Zero != ekuStruct.enhancedValue)
                {
                    var enhancedPtrs = new IntPtr[ekuStruct.enhancedCount];
                    Marshal.Copy(ekuStruct.enhancedValue, enhancedPtrs, 0, (int)ekuStruct.enhancedCount);

                    EnhancedValue = new List<string>();
                    for (int i = 0; i < ekuStruct.enhancedCount; i++)
                    {
                        // These values are read as ANSI strings, while most other text in this
                        // file goes through CORE_Static.PtrToStringAuto.
                        EnhancedValue.Add(Marshal.PtrToStringAnsi(enhancedPtrs[i]));
                    }
                }

                Critical = ekuStruct.critical;
            }
        }

        #endregion

        #region Класс наполнения назначения ключа

        /// <summary>
        /// Keeps the key usage value as an int together with the critical flag.
        /// </summary>
        public class KeyUsage
        {
            public int KeyValue { get; private set; }
            public bool FCritical { get; private set; }

            public KeyUsage(KeyUsageStruct kuStruct)
            {
                // The native value is cast to int, so a caller tests bits on KeyValue directly.
                this.KeyValue = (int)kuStruct.keyValue;
                FCritical = kuStruct.critical;
            }
        }

        #endregion

        #region Класс для отображения информации об отозванном сертификате

        /// <summary>
        /// Managed view of a revocation record: issuer name, serial number, date, reason, pass
        /// phrase, comment and optional signature details. Pointer-backed fields stay null when
        /// their pointer is zero.
        /// </summary>
        public class CertRevokeInfoClass
        {
            public CertRdn IssuerInfo { get; private set; }
            public byte[] RevokeCertSerialNumber { get; }
            public DateTime RevokationDate { get; private set; }
            public int RevokeReason { get; private set; }
            public string PassPhrase { get; private set; }
            public string Comment { get; private set; }
            public bool SignReq { get; private set; }
            public SignatureInfo SignatureInfo { get; private set; }

            public CertRevokeInfoClass(CertRevokeInfo certRevokeInfo)
            {
                if (certRevokeInfo.certIssuerInfo != IntPtr.Zero)
                {
                    CertRdnStruct certRdnStruct =
                        (CertRdnStruct)Marshal.PtrToStructure(certRevokeInfo.certIssuerInfo, typeof(CertRdnStruct));
                    IssuerInfo = new CertRdn(certRdnStruct);
                }

                // The serial number is copied byte for byte as the native side stores it, and
                // stays null when the pointer is zero or the length is zero.
                if (certRevokeInfo.pbSerialNumber != IntPtr.Zero && certRevokeInfo.cbSerialNumber != 0)
                {
                    RevokeCertSerialNumber = new byte[certRevokeInfo.cbSerialNumber];
                    Marshal.Copy(certRevokeInfo.pbSerialNumber, RevokeCertSerialNumber, 0,
                        (int)certRevokeInfo.cbSerialNumber);
                }

                // The two 32-bit halves form a 64-bit FILETIME count of 100-nanosecond intervals.
                // For example, HighDateTime 1 and LowDateTime 0 give 4294967296, about 429.5
                // seconds after the FILETIME epoch, which FromFileTimeUtc turns into a UTC
                // DateTime.
                Int64 fileTime = ((Int64)certRevokeInfo.revokationDate.HighDateTime << 0x20) +
                                 certRevokeInfo.revokationDate.LowDateTime;
                RevokationDate = DateTime.FromFileTimeUtc(fileTime);

                // The reason code is stored as a plain int without mapping to names.
                RevokeReason = (int)certRevokeInfo.revokeReason;

                if (certRevokeInfo.passPhrase != IntPtr.Zero)
                {
                    PassPhrase = CORE_Static.PtrToStringAuto(certRevokeInfo.passPhrase);
                }

                if (certRevokeInfo.comment != IntPtr.Zero)
                {
                    Comment = CORE_Static.PtrToStringAuto(certRevokeInfo.comment);
                }

                // SignReq is copied as it is, whether or not signInfo below is present.
                SignReq = certRevokeInfo.signReq;

                if (certRevokeInfo.signInfo != IntPtr.Zero)
                {
                    SignInfo signInfo =
                        (SignInfo)Marshal.PtrToStructure(certRevokeInfo.signInfo, typeof(SignInfo));
                    SignatureInfo = new SignatureInfo(signInfo);
                }
            }
        }

        #endregion

        #region Класс, отображения инфомации об открытом ключе

        /// <summary>
        /// Public key bytes, the algorithm name as an ANSI string, and optional key parameters.
        /// Each part is filled only when its pointer is non-zero, and the key bytes also need a
        /// non-zero size.
        /// </summary>
        public class OpenKeyInfo
        {
            public byte[] PublicKeyValue { get; }
            public string Algorithm { get; private set; }
            public StbKeyParamInfo AlgRaram { get; private set; }

            public OpenKeyInfo(OpenKeyInfoStruct openKeyInfoStr)
            {
                if (openKeyInfoStr.openKeyValue != IntPtr.Zero && openKeyInfoStr.openKeySize != 0)
                {
                    PublicKeyValue = new byte[openKeyInfoStr.openKeySize];
                    // openKeySize bytes are copied, so a size of 64 gives a 64-byte array.
                    Marshal.Copy(openKeyInfoStr.openKeyValue, PublicKeyValue, 0, openKeyInfoStr.openKeySize);
                }

                if (openKeyInfoStr.algorithm != IntPtr.Zero)
                {
                    Algorithm = Marshal.PtrToStringAnsi(openKeyInfoStr.algorithm);
                }

                if (openKeyInfoStr.keyParamInfo != IntPtr.Zero)
                {
                    StbKeyParamInfoStruct stbKeyPar =
                        (StbKeyParamInfoStruct)Marshal.PtrToStructure(openKeyInfoStr.keyParamInfo,
                            typeof(StbKeyParamInfoStruct));
                    AlgRaram = new StbKeyParamInfo(stbKeyPar);
                }
            }
        }

        #endregion

        #region Класс для отображения запроса на сертификат

        /// <summary>
        /// Request data read from the card side: subject name, requested extensions and public key.
        /// Each one is built only when its pointer is non-zero, and the extensions reuse the same
        /// CertExtensionsClass as issued certificates.
        /// </summary>
        public class CertReqInfoForCard
        {
            public CertRdn Subject { get; private set; }
            public CertExtensionsClass ReqExtensions { get; private set; }
            public OpenKeyInfo OpenKeyInfo { get; private set; }

            public CertReqInfoForCard(CertReqInfoForCardStruct infoCardStr)
            {
                if (infoCardStr.subjectInfo != IntPtr.Zero)
                {
                    CertRdnStruct subject = (CertRdnStruct)Marshal.PtrToStructure(infoCardStr.subjectInfo,
                        typeof(CertRdnStruct));
                    this.Subject = new CertRdn(subject);
                }

                if (infoCardStr.certReqExtensions != IntPtr.Zero)
                {
                    CertExtensionsStruct certExStruct = (CertExtensionsStruct)Marshal.PtrToStructure(
                        infoCardStr.certReqExtensions,
                        typeof(CertExtensionsStruct));
                    this.ReqExtensions = new CertExtensionsClass(certExStruct);
                }

                if (infoCardStr.keyInfo != IntPtr.Zero)
                {
                    OpenKeyInfoStruct openKeyInfoStr =
                        (OpenKeyInfoStruct)Marshal.PtrToStructure(infoCardStr.keyInfo, typeof(OpenKeyInfoStruct));
                    this.OpenKeyInfo = new OpenKeyInfo(openKeyInfoStr);
                }
            }
        }

        #endregion

        #region Класс для наполнения и использования альтернативных имен

        public partial class SubjectAltNameClass
        {
            public List<string> Emails { get; }
            public List<string> IpAddresses { get; }
            public List<string> DnsNames { get; }
            public List<string> Uris { get; }
            public CertRdn DirectoryName { get; private set; }

            /// <summary>
            /// Each of the four name lists is an array of string pointers with its own count. A
            /// list is created only when its pointer is non-zero and its count is above zero,
            /// otherwise it stays null. Items keep the native order.
            /// </summary>
            public SubjectAltNameClass(SubjectAlternativeName subAltNameStruct)
            {
                if (IntPtr.Zero != subAltNameStruct.emails && subAltNameStruct.emailsCount != 0)
                {
                    IntPtr[] emailPtrs = new IntPtr[subAltNameStruct.emailsCount];
                    Marshal.Copy(subAltNameStruct.emails, emailPtrs, 0, (int)subAltNameStruct.emailsCount);

                    Emails = new List<string>();
                    for (int i = 0; i < subAltNameStruct.emailsCount; i++)
                    {
                        Emails.Add(CORE_Static.PtrToStringAuto(emailPtrs[i]));
                    }
                }

                if (IntPtr.Zero != subAltNameStruct.iPAddresses && subAltNameStruct.iPAddressesCount != 0)
                {
                    IntPtr[] iPaddresses = new IntPtr[subAltNameStruct.iPAddressesCount];
                    Marshal.Copy(subAltNameStruct.iPAddresses, iPaddresses, 0,
                        (int)subAltNameStruct.iPAddressesCount);

                    IpAddresses = new List<string>();
                    for (int i = 0; i < subAltNameStruct.iPAddressesCount; i++)
                    {
                        IpAddresses.Add(CORE_Static.PtrToStringAuto(iPaddresses[i]));
                    }
                }

                if (IntPtr.Zero != subAltNameStruct.dNSNames && subAltNameStruct.dNSNamesCount != 0)
                {
                    IntPtr[] dnsNames = new IntPtr[subAltNameStruct.dNSNamesCount];
                    Marshal.Copy(subAltNameStruct.dNSNames, dnsNames, 0, (int)subAltNameStruct.dNSNamesCount);

                    DnsNames = new List<string>();
                    for (int i = 0; i < subAltNameStruct.dNSNamesCount; i++)
                    {
                        DnsNames.Add(CORE_Static.PtrToStringAuto(dnsNames[i]));
                    }
                }

                if (IntPtr.Zero != subAltNameStruct.URIs && subAltNameStruct.URIsCount != 0)
                {
                    IntPtr[] uris = new IntPtr[subAltNameStruct.URIsCount];
                    Marshal.Copy(subAltNameStruct.URIs, uris, 0, (int)subAltNameStruct.URIsCount);

                    Uris = new List<string>();
                    for (int i = 0; i < subAltNameStruct.URIsCount; i++)
                    {
                        Uris.Add(CORE_Static.PtrToStringAuto(uris[i]));
                    }
                }

                // A directory name is a full distinguished name, so it is read as a CertRdnStruct,
                // not as a string.
                if (IntPtr.Zero != subAltNameStruct.directoryName)
                {
                    CertRdnStruct directoryStruct =
                        (CertRdnStruct)Marshal.PtrToStructure(subAltNameStruct.directoryName,
                            typeof(CertRdnStruct));
                    DirectoryName = new CertRdn(directoryStruct);
                }

                // The critical flag is copied whether or not any names were present.
                this.Critical = subAltNameStruct.fCritical;
            }
        }

        #endregion
    }
}
