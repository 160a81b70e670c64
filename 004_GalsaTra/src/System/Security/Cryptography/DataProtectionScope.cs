/*
 * Two-value protection scope, with CurrentUser as the default zero value.
 */
namespace System.Security.Cryptography;

internal enum DataProtectionScope
{
    CurrentUser,
    LocalMachine,
}
