/*
 * Declares ShortCuts, a public class with no members, in PMS105CL.
 */
using PMS105CL;
using System.Security.Cryptography;

namespace PMS105CL
{
    public class ShortCuts
    {
    }
}
