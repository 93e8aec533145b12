/*
 * Defines the structures that carry CRL, certificate request, issuing, revocation and key
 * parameters from managed code to native calls. Where a constructor exists, it turns managed input
 * into unmanaged memory. Byte arrays and structs go into Marshal.AllocHGlobal blocks, strings go
 * through CORE_Static.GetPtr, and lists become an array of pointers to per-item blocks plus a
 * count. Larger structs either point to smaller ones or embed them by value: CreateCrlInfoStruct
 * points to a copied CrlExtensionsStruct, and CertRequestInfo embeds CertExtensionsStruct. Dispose
 * frees the nonzero pointers a struct holds. These are value types, so copies share the same
 * pointers, and only one copy should be disposed once the native call is done.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using CYSAVEX.RALMEDEX.ClientCore.Class.Common;

namespace CYSAVEX.RALMEDEX.ClientCore.Class
{
	public partial class NATIVE
	{
		#region CRL

		public partial struct RevokeStatusInfo : IDisposable
		{
			/// <summary>
			/// Builds an unmanaged array of string pointers, with one CORE_Static.GetPtr result per
			/// entry and statusStringCount pointer-sized slots. With a null list the constructor
			/// returns after setting status and failInfo, leaving statusStringCount at 0 and
			/// statusString at IntPtr.Zero.
			/// </summary>
			public RevokeStatusInfo(int status, IList<string> statusString, int failInfo)
			{
				// Resetting this first gives every field a zero value before any is set, which a
				// struct constructor needs before it returns early or touches only some fields.
				this = new RevokeStatusInfo();
				this.status = status;
				this.failInfo = failInfo;
			    if (statusString == null)
			        return;
				this.statusStringCount = statusString.Count;
				IntPtr[] statusStringPtrs = new IntPtr[this.statusStringCount];
				for (int i = 0; i < this.statusStringCount; i++)
				{
					statusStringPtrs[i] = CORE_Static.GetPtr(statusString[i]);
				}
				// Marshal.SizeOf on an IntPtr gives the pointer size, so three strings in a 64-bit
				// process need 3 * 8 = 24 bytes. Marshal.Copy then writes the collected pointers
				// into that block in list order.
				this.statusString = Marshal.AllocHGlobal(Marshal.SizeOf(this.statusString) * statusStringPtrs.Length);
				Marshal.Copy(statusStringPtrs, 0, this.statusString, statusStringPtrs.Length);
			}

		}

		/// <summary>
		/// Carries a CRL's validity window, its revoked entries and its optional extensions to
		/// native code. The constructor fills the unmanaged blocks and Dispose releases them.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct CreateCrlInfoStruct : IDisposable
		{
			public Filetime effectiveDate;
			public Filetime expiryDate;
			public int revokedCertificateCount;
			/// <summary>
			/// Points to revokedCertificateCount pointer slots, each addressing its own block that
			/// holds one copied RevokedCertificateStruct.
			/// </summary>
			public IntPtr revokedCertificate;
			public IntPtr crlExtensions;

			public void Dispose()
			{
                // The entry pointers are copied out of the array block before it is freed, because
                // that block is the only place they are recorded. Zero entries are skipped.
                if (IntPtr.Zero != this.revokedCertificate)
                {
                    IntPtr[] ptRevokedCerts = new IntPtr[this.revokedCertificateCount];
                    Marshal.Copy(this.revokedCertificate, ptRevokedCerts, 0, this.revokedCertificateCount);

                    for (int i = 0; i < this.revokedCertificateCount; i++)
                    {
                        if (IntPtr.Zero != ptRevokedCerts[i])
                        {
                            Marshal.FreeHGlobal(ptRevokedCerts[i]);
                        }
                    }

                    Marshal.FreeHGlobal(this.revokedCertificate);
                }
                if (IntPtr.Zero != this.crlExtensions)
                {
                    Marshal.FreeHGlobal(this.crlExtensions);
                }
			}

			/// <summary>
			/// revokedCertInfo must not be null, since its Count is read directly. An empty list
			/// leaves revokedCertificate at IntPtr.Zero and the count at 0, which Dispose treats as
			/// nothing to free.
			/// </summary>
			public CreateCrlInfoStruct(DateTime effectiveDate, DateTime expiryDate, List<RevokedCertificateStruct> revokedCertInfo, CrlExtensionsStruct? crlExtensions)
			{
				this = new CreateCrlInfoStruct();

			    // ToFileTime converts the value to UTC and returns 100-nanosecond ticks as one
			    // 64-bit number. Dates before the file-time epoch make it throw
			    // ArgumentOutOfRangeException.
			    long effectiveFileTime = effectiveDate.ToFileTime();
				this.effectiveDate = new Filetime();
				// The 64-bit value is split into two 32-bit halves. For 0x01D2345612345678, the
				// mask keeps 0x12345678 as LowDateTime and the shift by 32 leaves 0x01D23456 as
				// HighDateTime.
				this.effectiveDate.LowDateTime = (uint)(effectiveFileTime & 0x0ffffffff);
				this.effectiveDate.HighDateTime = (uint)(effectiveFileTime >> 32);

				long expiryFileTime = expiryDate.ToFileTime();
				this.expiryDate = new Filetime();
				this.expiryDate.LowDateTime = (uint)(expiryFileTime & 0x0ffffffff);
				this.expiryDate.HighDateTime = (uint)(expiryFileTime >> 32);

				if (revokedCertInfo.Count != 0)
				{
					this.revokedCertificateCount = revokedCertInfo.Count;
					IntPtr[] revokedCertPtrs = new IntPtr[revokedCertInfo.Count];
					for (int i = 0; i < revokedCertInfo.Count; i++)
					{
						revokedCertPtrs[i] = Marshal.AllocHGlobal(Marshal.SizeOf(revokedCertInfo[i]));
						// StructureToPtr is called with fDeleteOld false because the target block
						// is freshly allocated and holds nothing to release.
						Marshal.StructureToPtr(revokedCertInfo[i], revokedCertPtrs[i], false);
					}

					this.revokedCertificate = Marshal.AllocHGlobal(Marshal.SizeOf(this.revokedCertificate) * revokedCertPtrs.Length);
					Marshal.Copy(revokedCertPtrs, 0, this.revokedCertificate, revokedCertPtrs.Length);
				}
                if (crlExtensions.HasValue)
                {
                    // Marshal.SizeOf receives the nullable boxed. Boxing a nullable that has a
                    // value boxes the underlying CrlExtensionsStruct, so its size and layout are
                    // the ones used for the block and the copy.
                    this.crlExtensions = Marshal.AllocHGlobal(Marshal.SizeOf(crlExtensions));
                    Marshal.StructureToPtr(crlExtensions, this.crlExtensions, false);
                }

			}
		}

		#endregion 

		#region Store

		/// <summary>
		/// Groups one pointer per certificate extension, where a zero pointer means the extension
		/// is absent. Struct fields are laid out sequentially by default, so this field order is
		/// the layout native code sees.
		/// </summary>
		public struct CertExtensionsStruct : IDisposable
		{
			public IntPtr eku;
			public IntPtr ku;
			public IntPtr crlPoints;
			public IntPtr deltaCrlPoints;
			public IntPtr authInfoAccess;
			public IntPtr certPolicies;
			public IntPtr subjectSignTool;
			public IntPtr issuerSignTool;
			public IntPtr subjectAltName;
			public IntPtr basicConstraints;
			public IntPtr authKeyIdentifier;
			public IntPtr subjKeyIdentifier;
			public IntPtr policyMappings;
			public IntPtr policyConstraints;
			public IntPtr inhibitAnyPolicy;
			public IntPtr nameConstraints;
			public IntPtr ocspNoCheck;
			public IntPtr sOAIdentifier;
			public IntPtr notInterpretedCertExts;
			/// <summary>
			/// This is the number of pointers in the notInterpretedCertExts block.
			/// </summary>
			public uint notIntExtSize;

			/// <summary>
			/// Seven of the pointers address blocks holding structs with allocations of their own.
			/// Each of these is read back with PtrToStructure and disposed before its block is
			/// freed, since the nested pointers can no longer be read once the block is released.
			/// The other pointers are freed as single blocks.
			/// </summary>
			public void Dispose()
			{
                if (IntPtr.Zero != this.authKeyIdentifier)
                {
                    AuthKeyIdentifier result = (AuthKeyIdentifier)Marshal.PtrToStructure(this.authKeyIdentifier, typeof(AuthKeyIdentifier));
                    result.Dispose();
                    Marshal.FreeHGlobal(this.authKeyIdentifier);
                }
                if (IntPtr.Zero != this.subjKeyIdentifier)
                {
                    SubjectKeyIdentifier result = (SubjectKeyIdentifier)Marshal.PtrToStructure(this.subjKeyIdentifier, typeof(SubjectKeyIdentifier));
                    result.Dispose();
                    Marshal.FreeHGlobal(this.subjKeyIdentifier);
                }
                if (IntPtr.Zero != this.policyConstraints)
                {
                    PolConstraints result = (PolConstraints)Marshal.PtrToStructure(this.policyConstraints, typeof(PolConstraints));
                    result.Dispose();
                    Marshal.FreeHGlobal(this.policyConstraints);
                }
                if (IntPtr.Zero != this.policyMappings)
                {
                    PolicyMappings result = (PolicyMappings)Marshal.PtrToStructure(this.policyMappings, typeof(PolicyMappings));
                    result.Dispose();
                    Marshal.FreeHGlobal(this.policyMappings);
                }
                if (IntPtr.Zero != this.subjectSignTool)
                {
                    SubjectSignTool result = (SubjectSignTool)Marshal.PtrToStructure(this.subjectSignTool, typeof(SubjectSignTool));
                    result.Dispose();
                    Marshal.FreeHGlobal(this.subjectSignTool);
                }
                if (IntPtr.Zero != this.issuerSignTool)
                {
                    IssuerSignTool result = (IssuerSignTool)Marshal.PtrToStructure(this.issuerSignTool, typeof(IssuerSignTool));
                    result.Dispose();
                    Marshal.FreeHGlobal(this.issuerSignTool);
                }
                if (IntPtr.Zero != this.subjectAltName)
                {
                    SubjectAlternativeName result = (SubjectAlternativeName)Marshal.PtrToStructure(this.subjectAltName, typeof(SubjectAlternativeName));
                    result.Dispose();
                    Marshal.FreeHGlobal(this.subjectAltName);
                }
                if (IntPtr.Zero != this.eku)
                {
                    Marshal.FreeHGlobal(this.eku);
                }
                if (IntPtr.Zero != this.ku)
                {
                    Marshal.FreeHGlobal(this.ku);
                }
                if (IntPtr.Zero != this.crlPoints)
                {
                    Marshal.FreeHGlobal(this.crlPoints);
                }
                if (IntPtr.Zero != this.authInfoAccess)
                {
                    Marshal.FreeHGlobal(this.authInfoAccess);
                }
                if (IntPtr.Zero != this.ocspNoCheck)
                {
                    Marshal.FreeHGlobal(this.ocspNoCheck);
                }
                if (IntPtr.Zero != this.deltaCrlPoints)
                {
                    Marshal.FreeHGlobal(this.deltaCrlPoints);
                }
                if (IntPtr.Zero != this.certPolicies)
                {
                    Marshal.FreeHGlobal(this.certPolicies);
                }
                if (IntPtr.Zero != this.sOAIdentifier)
                {
                    Marshal.FreeHGlobal(this.sOAIdentifier);
                }
                if (IntPtr.Zero != this.basicConstraints)
                {
                    Marshal.FreeHGlobal(this.basicConstraints);
                }
                if (IntPtr.Zero != this.inhibitAnyPolicy)
                {
                    Marshal.FreeHGlobal(this.inhibitAnyPolicy);
                }
                if (IntPtr.Zero != this.nameConstraints)
                {
                    Marshal.FreeHGlobal(this.nameConstraints);
                }
                if (IntPtr.Zero != this.notInterpretedCertExts)
                {
                    Marshal.FreeHGlobal(this.notInterpretedCertExts);
                }
            }
		}

		/// <summary>
		/// Holds key selection parameters. The four string pointers come from CORE_Static.GetPtr
		/// and are released with Marshal.FreeHGlobal in Dispose.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		public struct KeyParam : IDisposable
		{
			public IntPtr cryptoProvName;
			public IntPtr algorithm;
			public IntPtr keyContainerName;
			public IntPtr pinCode;
			public uint keyType;
			public uint keyFlags;
			/// <summary>
			/// I1 marshals the flag as a single byte. Without it, a bool field in a struct is
			/// marshalled as a four-byte Win32 BOOL, which changes the struct size native code
			/// reads.
			/// </summary>
			[MarshalAs(UnmanagedType.I1)]
			public bool createNewKeys;

			/// <summary>
			/// Each string goes to CORE_Static.GetPtr as given, with no null check and no explicit
			/// terminator appended, unlike the constructors below that add one.
			/// </summary>
			public KeyParam(string cName, string kContainerName, uint kType, uint kFlags, bool crNewKeys, string pin, string alg)
			{
				this.cryptoProvName = CORE_Static.GetPtr(cName);
				this.keyContainerName = CORE_Static.GetPtr(kContainerName);
				this.keyType = kType;
				this.keyFlags = kFlags;
				this.createNewKeys = crNewKeys;
				this.pinCode = CORE_Static.GetPtr(pin);
				this.algorithm = CORE_Static.GetPtr(alg);
			}

			public void Dispose()
			{
                if (IntPtr.Zero != this.cryptoProvName)
                {
                    Marshal.FreeHGlobal(this.cryptoProvName);
                }
                if (IntPtr.Zero != this.keyContainerName)
                {
                    Marshal.FreeHGlobal(this.keyContainerName);
                }
                if (IntPtr.Zero != this.pinCode)
                {
                    Marshal.FreeHGlobal(this.pinCode);
                }
                if (IntPtr.Zero != this.algorithm)
                {
                    Marshal.FreeHGlobal(this.algorithm);
                }
            }
        }

		/// <summary>
		/// Embeds the subject name and the extension set by value. One Dispose here releases
		/// pbUsingCert and then the allocations of both nested structs.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		public struct CertRequestInfo : IDisposable
		{
			public CertRdnStruct subjectName;
			public CertExtensionsStruct CertReqExtensionsStruct;
			public IntPtr pbUsingCert;
			public uint cbUsingCert;

			public void Dispose()
			{
                if (IntPtr.Zero != this.pbUsingCert)
                {
                    Marshal.FreeHGlobal(this.pbUsingCert);
                }

				this.subjectName.Dispose();
				this.CertReqExtensionsStruct.Dispose();
			}
		}

		/// <summary>
		/// Describes the certificate to issue from a request blob, a serial number, a validity
		/// window and embedded extensions. Dispose frees certRequest, serialNumber and algorithm,
		/// while certExtensionStruct is held by value and has its own Dispose.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		public struct UserCertInfo : IDisposable
		{
			public IntPtr certRequest;
			public uint certRequestSize;
			public IntPtr serialNumber;
			public uint serialNumberSize;
			public Filetime notBefore;
			public Filetime notAfter;
			public CertExtensionsStruct certExtensionStruct;
			public IntPtr algorithm;

			public void Dispose()
			{
                if (IntPtr.Zero != this.certRequest)
                {
                    Marshal.FreeHGlobal(this.certRequest);
                }
                if (IntPtr.Zero != this.serialNumber)
                {
                    Marshal.FreeHGlobal(this.serialNumber);
                }
                if (IntPtr.Zero != this.algorithm)
                {
                    Marshal.FreeHGlobal(this.algorithm);
                }
            }
        }

		/// <summary>
		/// Holds the same kind of data as UserCertInfo plus a PIN pointer. Dispose frees the
		/// request, PIN, serial number and algorithm blocks, and the embedded
		/// CertReqExtensionStruct has its own Dispose.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		public struct SelfSignedCertInfo : IDisposable
		{
			public IntPtr pbCertRequest;
			public uint cbCertRequest;
			public IntPtr serialNumber;
			public uint serialNumberSize;
			public Filetime notBefore;
			public Filetime notAfter;
			public CertExtensionsStruct CertReqExtensionStruct;
			public IntPtr pinCode;
			public IntPtr algorithm;

			public void Dispose()
			{
                if (IntPtr.Zero != this.pbCertRequest)
                {
                    Marshal.FreeHGlobal(this.pbCertRequest);
                }
                if (IntPtr.Zero != this.pinCode)
                {
                    Marshal.FreeHGlobal(this.pinCode);
                }
                if (IntPtr.Zero != this.serialNumber)
                {
                    Marshal.FreeHGlobal(this.serialNumber);
                }
                if (IntPtr.Zero != this.algorithm)
                {
                    Marshal.FreeHGlobal(this.algorithm);
                }


			}
		}

		/// <summary>
		/// Holds destrCount pointer slots at accessDestr, each addressing a copy of one
		/// AuthAccessDestription.
		/// </summary>
		public struct AuthInfoAccess : IDisposable
		{
			public IntPtr accessDestr;
			public uint destrCount;
			[MarshalAs(UnmanagedType.I1)]
			public bool fCritical;

			/// <summary>
			/// With an empty list nothing is allocated and fCritical stays false whatever is
			/// passed, because the flag is set inside the non-empty branch. A null list throws on
			/// Count. The copied entries keep the string pointers of the caller's
			/// AuthAccessDestription values, which is why those strings stay with the caller.
			/// </summary>
			public AuthInfoAccess(List<AuthAccessDestription> authAccessDestription, bool fCritical)
			{
				this = new AuthInfoAccess();

				if (authAccessDestription.Count != 0)
				{
					this.destrCount = (uint)authAccessDestription.Count;
					IntPtr[] descriptionPtrs = new IntPtr[this.destrCount];
					for (int i = 0; i < this.destrCount; i++)
					{
						descriptionPtrs[i] = Marshal.AllocHGlobal(Marshal.SizeOf(authAccessDestription[i]));
						Marshal.StructureToPtr(authAccessDestription[i], descriptionPtrs[i], false);
					}

					this.accessDestr = Marshal.AllocHGlobal(Marshal.SizeOf(this.accessDestr) * descriptionPtrs.Length);
					Marshal.Copy(descriptionPtrs, 0, this.accessDestr, descriptionPtrs.Length);
					this.fCritical = fCritical;
				}
			}

			/// <summary>
			/// Frees the per-entry blocks and the pointer array. The strings the entries point to
			/// are not released.
			/// </summary>
			public void Dispose()
			{
                if (IntPtr.Zero != this.accessDestr)
                {
                    IntPtr[] descriptionPtrs = new IntPtr[this.destrCount];
                    // destrCount must still equal the number of slots the constructor wrote,
                    // because it alone sets how many pointers are read back and freed.
                    Marshal.Copy(this.accessDestr, descriptionPtrs, 0, (int)this.destrCount);
                    foreach (var ptr in descriptionPtrs)
                        Marshal.FreeHGlobal(ptr);
                    Marshal.FreeHGlobal(this.accessDestr);
                }
			}
		}

		/// <summary>
		/// Holds two optional strings. Null or empty input leaves the matching pointer at
		/// IntPtr.Zero, and Dispose skips zero pointers.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		public struct AuthAccessDestription : IDisposable
		{
			public IntPtr accessMethod;
			public IntPtr accessLocation;

			public AuthAccessDestription(string method, string location)
			{
				this = new AuthAccessDestription();

				if (!string.IsNullOrEmpty(method))
				{
					// An explicit NUL is appended so the text handed to CORE_Static.GetPtr ends
					// with a terminator character. The other string constructors below do the
					// same.
					this.accessMethod = CORE_Static.GetPtr(method + "\0");
				}
				if (!string.IsNullOrEmpty(location))
				{
					this.accessLocation = CORE_Static.GetPtr(location + "\0");
				}
			}

			public void Dispose()
			{
                if (IntPtr.Zero != this.accessMethod)
                {
                    Marshal.FreeHGlobal(this.accessMethod);
                }
                if (IntPtr.Zero != this.accessLocation)
                {
                    Marshal.FreeHGlobal(this.accessLocation);
                }
            }
		}

		/// <summary>
		/// Holds pointsCount pointer slots at distrPoint, each addressing a copy of one DistrPoint.
		/// A CrlDistrPoints value also serves as the freshest-CRL part of CrlExtensionsStruct.
		/// </summary>
		public struct CrlDistrPoints : IDisposable
		{
			public IntPtr distrPoint;
			public uint pointsCount;
			[MarshalAs(UnmanagedType.I1)]
			public bool fCritical;

			public CrlDistrPoints(List<DistrPoint> crlPoints, bool fCritical)
			{
				this = new CrlDistrPoints();

				if (crlPoints.Count != 0)
				{
					this.pointsCount = (uint)crlPoints.Count;
					IntPtr[] distrPointPtrs = new IntPtr[this.pointsCount];
					for (int i = 0; i < this.pointsCount; i++)
					{
						distrPointPtrs[i] = Marshal.AllocHGlobal(Marshal.SizeOf(crlPoints[i]));
						Marshal.StructureToPtr(crlPoints[i], distrPointPtrs[i], false);
					}

					this.distrPoint = Marshal.AllocHGlobal(Marshal.SizeOf(this.distrPoint) * distrPointPtrs.Length);
					Marshal.Copy(distrPointPtrs, 0, this.distrPoint, distrPointPtrs.Length);
				}
				// This is set outside the branch, so the flag keeps the passed value even when
				// crlPoints is empty and no array exists.
				this.fCritical = fCritical;
			}

			/// <summary>
			/// Entry pointers are read from the array before the array itself is freed, and zero
			/// entries are skipped. pointsCount must match the slots written by the constructor.
			/// </summary>
			public void Dispose()
			{
                if (IntPtr.Zero != this.distrPoint)
                {
                    IntPtr[] ptDistrPoints = new IntPtr[this.pointsCount];
                    Marshal.Copy(this.distrPoint, ptDistrPoints, 0, (int)this.pointsCount);

                    for (int i = 0; i < this.pointsCount; i++)
                    {
                        if (IntPtr.Zero != ptDistrPoints[i])
                        {
                            Marshal.FreeHGlobal(ptDistrPoints[i]);
                        }
                    }

                    Marshal.FreeHGlobal(this.distrPoint);
                }
			}
		}

		/// <summary>
		/// Each part that is present is copied into its own unmanaged block, and Dispose frees
		/// those blocks as flat memory. Pointers inside a copied CrlDistrPoints stay with the
		/// CrlDistrPoints value that allocated them.
		/// </summary>
		public struct CrlExtensionsStruct : IDisposable
		{
			public IntPtr crlNumber;
			public IntPtr deltaCRLIndicator;
			public IntPtr freshestCRL;

			public void Dispose()
			{
                if (IntPtr.Zero != this.crlNumber)
                {
                    Marshal.FreeHGlobal(this.crlNumber);
                }
                if (IntPtr.Zero != this.deltaCRLIndicator)
                {
                    Marshal.FreeHGlobal(this.deltaCRLIndicator);
                }
                if (IntPtr.Zero != this.freshestCRL)
                {
                    Marshal.FreeHGlobal(this.freshestCRL);
                }
            }

			/// <summary>
			/// A part passed as null leaves its pointer at IntPtr.Zero. For example, passing only
			/// crlNumberStr allocates one block and leaves deltaCRLIndicator and freshestCRL zero.
			/// </summary>
			public CrlExtensionsStruct(CrlNumberStruct? crlNumberStr, DeltaCrlIndicatorStruct? deltaCrlIndStr, CrlDistrPoints? freshestCrlStr)
			{
				this = new CrlExtensionsStruct();

				if (crlNumberStr.HasValue)
				{
					this.crlNumber = Marshal.AllocHGlobal(Marshal.SizeOf(crlNumberStr.Value));
					Marshal.StructureToPtr(crlNumberStr.Value, this.crlNumber, false);
				}
				if (deltaCrlIndStr.HasValue)
				{
					this.deltaCRLIndicator = Marshal.AllocHGlobal(Marshal.SizeOf(deltaCrlIndStr.Value));
					Marshal.StructureToPtr(deltaCrlIndStr.Value, this.deltaCRLIndicator, false);
				}
				if (freshestCrlStr.HasValue)
				{
					this.freshestCRL = Marshal.AllocHGlobal(Marshal.SizeOf(freshestCrlStr.Value));
					Marshal.StructureToPtr(freshestCrlStr.Value, this.freshestCRL, false);
				}
			}
		}

		/// <summary>
		/// Holds the issuer certificate bytes and an optional PIN for the native issuing call.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		public struct IssuerCertInfo : IDisposable
		{
			public IntPtr pbRootCert;
			public uint cbRootCert;
			public IntPtr pinCode;

			public void Dispose()
			{
                if (IntPtr.Zero != this.pbRootCert)
                {
                    Marshal.FreeHGlobal(this.pbRootCert);
                }
                if (IntPtr.Zero != this.pinCode)
                {
                    Marshal.FreeHGlobal(this.pinCode);
                }
            }

			public IssuerCertInfo(byte[] issuerCertRawData, string pinCode)
			{
				this = new IssuerCertInfo();

				// A null array leaves pbRootCert zero and cbRootCert 0. Otherwise cbRootCert is
				// the byte count, so a 1,024-byte certificate allocates and copies 1,024 bytes.
				if (issuerCertRawData != null)
				{
					this.cbRootCert = (uint)issuerCertRawData.Length;
					this.pbRootCert = Marshal.AllocHGlobal((int)this.cbRootCert);
					Marshal.Copy(issuerCertRawData, 0, this.pbRootCert, (int)this.cbRootCert);
				}

				if (!string.IsNullOrEmpty(pinCode))
				{
					this.pinCode = CORE_Static.GetPtr(pinCode + "\0");
				}
			}
		}

		/// <summary>
		/// Holds one optional role name string, which gets a trailing NUL like the other string
		/// fields.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		public struct RoleAttr : IDisposable
		{
			public IntPtr roleName;

			public RoleAttr(string roleName)
			{
				this = new RoleAttr();

				if (!string.IsNullOrEmpty(roleName))
				{
					this.roleName = CORE_Static.GetPtr(roleName + "\0");
				}
			}

			public void Dispose()
			{
				if (IntPtr.Zero != this.roleName)
				{
					Marshal.FreeHGlobal(this.roleName);
				}
			}
		}

		/// <summary>
		/// Copies a RoleAttr into its own block. The copy shares roleName with the caller's
		/// RoleAttr, so Dispose here frees only the wrapper block and the string stays with that
		/// RoleAttr.
		/// </summary>
		public struct AttrCertAttributesInfo : IDisposable
		{
			public IntPtr roleSyntax;

			public AttrCertAttributesInfo(RoleAttr roleAttr)
			{
				this = new AttrCertAttributesInfo();
				this.roleSyntax = Marshal.AllocHGlobal(Marshal.SizeOf(roleAttr));
				Marshal.StructureToPtr(roleAttr, this.roleSyntax, false);
			}

			public void Dispose()
			{
                if (IntPtr.Zero != this.roleSyntax)
                {
                    Marshal.FreeHGlobal(this.roleSyntax);
                }
                
            }
		}

		/// <summary>
		/// Holds only the value passed in as _t. It has no pointers and no Dispose.
		/// </summary>
		public struct AttrCertExtensions
		{
			private readonly int _t;

			public AttrCertExtensions(int t)
			{
				this = new AttrCertExtensions();
				this._t = t;
			}
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		public struct AttributeCertInfo : IDisposable
		{
			public IntPtr holderCert;
			public uint holderCertSize;
			public IntPtr serialNumber;
			public uint serialNumberSize;
			public Filetime notBefore;
			public Filetime notAfter;
			public AttrCertAttributesInfo attrCertAtributes;
			public AttrCertExtensions attrCertExtensions;

			public void Dispose()
			{
                if (IntPtr.Zero != this.holderCert)
                {
                    Marshal.FreeHGlobal(this.holderCert);
                }
                if (IntPtr.Zero != this.serialNumber)
                {
                    Marshal.FreeHGlobal(this.serialNumber);
                }
            }

			/// <summary>
			/// SizeOf(typeof(byte)) is 1, so each block is exactly the array length, and a null
			/// array leaves the pointer zero and its size 0. The two nested structs are stored by
			/// value and their blocks stay owned by them, so Dispose here frees only holderCert and
			/// serialNumber.
			/// </summary>
			public AttributeCertInfo(byte[] holder,
				byte[] serialNumber, DateTime notBefore, DateTime notAfter, AttrCertAttributesInfo attrCertAtributes, AttrCertExtensions attrCertExtensions)
			{
				this = new AttributeCertInfo();

				if (holder != null)
				{
					this.holderCertSize = (uint)holder.Length;
					this.holderCert = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(byte)) * holder.Length);
					Marshal.Copy(holder, 0, this.holderCert, holder.Length);
				}
				if (serialNumber != null)
				{
					this.serialNumberSize = (uint)serialNumber.Length;
					this.serialNumber = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(byte)) * serialNumber.Length);
					Marshal.Copy(serialNumber, 0, this.serialNumber, serialNumber.Length);
				}
				// Uses the same local-to-UTC conversion and low/high split as CreateCrlInfoStruct.
				long notBeforeFileTime = notBefore.ToFileTime();
				this.notBefore = new Filetime();
				this.notBefore.LowDateTime = (uint)(notBeforeFileTime & 0x0ffffffff);
				this.notBefore.HighDateTime = (uint)(notBeforeFileTime >> 32);

				long notAfterFileTime = notAfter.ToFileTime();
				this.notAfter = new Filetime();
				this.notAfter.LowDateTime = (uint)(notAfterFileTime & 0x0ffffffff);
				this.notAfter.HighDateTime = (uint)(notAfterFileTime >> 32);

				this.attrCertAtributes = attrCertAtributes;
				this.attrCertExtensions = attrCertExtensions;
			}
		}

		/// <summary>
		/// Holds the revocation request for native code. Dispose frees pbCertForRevoke, comment and
		/// passPhrase, which are the three pointers the constructor can allocate. The constructor
		/// leaves certIssuerInfo, pbSerialNumber and signInfo at zero.
		/// </summary>
		public struct CertRevokeInfo : IDisposable
		{
			public IntPtr pbCertForRevoke;
			public uint cbCertForRevoke;
			public IntPtr certIssuerInfo;
			public IntPtr pbSerialNumber;
			public uint cbSerialNumber;
			public Filetime revokationDate;
			public uint revokeReason;
			public IntPtr passPhrase;
			public IntPtr comment;
			[MarshalAs(UnmanagedType.I1)]
			public bool signReq;
			public IntPtr signInfo;

			#region IDisposable Members

			public void Dispose()
			{
                if (IntPtr.Zero != this.pbCertForRevoke)
                {
                    Marshal.FreeHGlobal(this.pbCertForRevoke);
                }
                if (IntPtr.Zero != this.comment)
                {
                    Marshal.FreeHGlobal(this.comment);
                }
                if (IntPtr.Zero != this.passPhrase)
                {
                    Marshal.FreeHGlobal(this.passPhrase);
                }
			}

			public CertRevokeInfo(byte[] certForRevoke, DateTime revokationDate, int revokeReason, bool signReq, string passPhrase, string comment)
			{
				this = new CertRevokeInfo();

				if (certForRevoke != null)
				{
					this.cbCertForRevoke = (uint)certForRevoke.Length;
					this.pbCertForRevoke = Marshal.AllocHGlobal(Marshal.SizeOf(typeof (byte))*certForRevoke.Length);
					Marshal.Copy(certForRevoke, 0, this.pbCertForRevoke, certForRevoke.Length);
				}

				this.revokationDate = new Filetime();
				// ToFileTimeUtc takes a DateTime of Unspecified kind as already UTC, while
				// ToFileTime in the other constructors treats it as local. Local values are
				// converted to UTC either way.
				long revokationFileTime = revokationDate.ToFileTimeUtc();
				this.revokationDate.LowDateTime = (uint)(revokationFileTime & 0x0ffffffff);
				this.revokationDate.HighDateTime = (uint)(revokationFileTime >> 32);

				// A negative reason wraps on the cast, so -1 becomes 4294967295.
				this.revokeReason = (uint)revokeReason;
				this.signReq = signReq;

				if (!string.IsNullOrEmpty(passPhrase))
				{
					this.passPhrase = CORE_Static.GetPtr(passPhrase + "\0");
				}

				if (!string.IsNullOrEmpty(comment))
				{
					this.comment = CORE_Static.GetPtr(comment + "\0");
				}
			}

			#endregion
		}

		/// <summary>
		/// Has no constructor. Whoever fills openKeyValue, algorithm and keyParamInfo must use
		/// blocks that Marshal.FreeHGlobal can release, since Dispose frees each nonzero one.
		/// </summary>
		public struct OpenKeyInfoStruct : IDisposable
		{
			public int openKeySize;
			public IntPtr openKeyValue;
			public IntPtr algorithm;
			public IntPtr keyParamInfo;

			public void Dispose()
			{
                if (IntPtr.Zero != this.openKeyValue)
                {
                    Marshal.FreeHGlobal(this.openKeyValue);
                }
                if (IntPtr.Zero != this.algorithm)
                {
                    Marshal.FreeHGlobal(this.algorithm);
                }
                if (IntPtr.Zero != this.keyParamInfo)
                {
                    Marshal.FreeHGlobal(this.keyParamInfo);
                }
            }
		}

		/// <summary>
		/// Also has no constructor. Each pointer is freed as one flat block, so anything the
		/// pointed-to data itself points to is not released here.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		public struct CertReqInfoForCardStruct : IDisposable
		{
			public IntPtr subjectInfo;
			public IntPtr certReqExtensions;
			public IntPtr keyInfo;

			public void Dispose()
			{
                if (IntPtr.Zero != this.subjectInfo)
                {
                    Marshal.FreeHGlobal(this.subjectInfo);
                }
                if (IntPtr.Zero != this.certReqExtensions)
                {
                    Marshal.FreeHGlobal(this.certReqExtensions);
                }
                if (IntPtr.Zero != this.keyInfo)
                {
                    Marshal.FreeHGlobal(this.keyInfo);
                }
            }
		}

		/// <summary>
		/// Holds one optional tool string and a critical flag. The flag is set whether or not the
		/// string was given.
		/// </summary>
		public struct SubjectSignTool : IDisposable
		{
			public IntPtr signTool;
			[MarshalAs(UnmanagedType.I1)]
			public bool critical;

			public SubjectSignTool(string signTool, bool critical)
			{
				this = new SubjectSignTool();

				if (!string.IsNullOrEmpty(signTool))
				{
					this.signTool = CORE_Static.GetPtr(signTool + "\0");
				}
				this.critical = critical;
			}

			#region IDisposable Members

			public void Dispose()
			{
                if (IntPtr.Zero != this.signTool)
                {
                    Marshal.FreeHGlobal(this.signTool);
                }
            }
			#endregion
		}

		/// <summary>
		/// Holds four optional strings, each allocated only when non-empty and freed in Dispose
		/// when nonzero. CertExtensionsStruct.Dispose reads this struct back from its block to call
		/// this Dispose.
		/// </summary>
		public struct IssuerSignTool : IDisposable
		{
			public IntPtr signTool;
			public IntPtr cATool;
			public IntPtr signToolCert;
			public IntPtr cAToolCert;
			[MarshalAs(UnmanagedType.I1)]
			public bool critical;

			public IssuerSignTool(string signTool, string cATool, string signToolCert, string cAToolCert, bool critical)
			{
				this = new IssuerSignTool();

				if (!string.IsNullOrEmpty(signTool))
				{
					this.signTool = CORE_Static.GetPtr(signTool + "\0");
				}
				if (!string.IsNullOrEmpty(cATool))
				{
					this.cATool = CORE_Static.GetPtr(cATool + "\0");
				}
				if (!string.IsNullOrEmpty(signToolCert))
				{
					this.signToolCert = CORE_Static.GetPtr(signToolCert + "\0");
				}
				if (!string.IsNullOrEmpty(cAToolCert))
				{
					this.cAToolCert = CORE_Static.GetPtr(cAToolCert + "\0");
				}

				this.critical = critical;
			}

			#region IDisposable Members

			public void Dispose()
			{
                if (IntPtr.Zero != this.signTool)
                {
                    Marshal.FreeHGlobal(this.signTool);
                }
                if (IntPtr.Zero != this.cATool)
                {
                    Marshal.FreeHGlobal(this.cATool);
                }
                if (IntPtr.Zero != this.signToolCert)
                {
                    Marshal.FreeHGlobal(this.signToolCert);
                }
                if (IntPtr.Zero != this.cAToolCert)
                {
                    Marshal.FreeHGlobal(this.cAToolCert);
                }
            }

			#endregion
		}

		public partial struct SubjectAlternativeName : IDisposable
		{
			/// <summary>
			/// Each list pointer is paired with the count field that follows it. directoryName has
			/// no count of its own.
			/// </summary>
			public IntPtr emails;
			public uint emailsCount;
			public IntPtr iPAddresses;
			public uint iPAddressesCount;
			public IntPtr dNSNames;
			public uint dNSNamesCount;
			public IntPtr URIs;
			public uint URIsCount;
			public IntPtr directoryName;
			[MarshalAs(UnmanagedType.I1)]
            public bool fCritical;
        }
        #endregion
    }
}
