/*
 * Names the five results a license check can report: a usable license, or one of four failures.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Encodings.Web;
using Microsoft.Win32;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace CalvaTo.Licensing;

public enum LicenseState { Valid, Missing, Malformed, BadSignature, WrongMachine }
