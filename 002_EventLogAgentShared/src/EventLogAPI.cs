/*
 * Defines containers for event log data and translates between Windows accounts and SIDs through
 * advapi32 P/Invoke. GetSid, GetName and LookupAccountSidToName use a two-call pattern: a first
 * call with empty buffers fails with error 122 and reports the needed sizes through its ref
 * arguments, then buffers of those sizes are filled by a second call. GetSid, GetName and
 * GetUserNameFromSID catch every exception and return a fallback string, whereas
 * LookupAccountSidToName throws Win32Exception. The IntPtr returned by the ConvertStringSidToSid
 * helper belongs to the caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace EventLogAgent.Shared
{

    /// <summary>
    /// Minimal captured event holding the raw XML, the rendered message and the receipt time;
    /// SystemTextJsonSerializer.DeserializeAllLines reads one instance from each JSON line.
    /// </summary>
    [Serializable]
    public class PartialEventLogEntry
    {
        public DateTime ReceivedTimestamp { get; set; }
        public string Xml { get; set; }
        public string FormattedMessage { get; set; }
        public int EventId { get; set; }
        public string LogName { get; set; }
    }

    /// <summary>
    /// Declares kernel32 LocalFree for releasing memory on the Windows local heap.
    /// </summary>
    public class PELNETOMemory
    {
        [DllImport("kernel32.dll")]
        public static extern IntPtr LocalFree(IntPtr hMem);
    }


    public class BLBSIDHandler
    {
        /// <summary>
        /// SetLastError = true makes the runtime capture each call's error code so that
        /// Marshal.GetLastWin32Error can read it; CharSet.Auto binds to the wide-character entry
        /// points, matching the LPWStr marshaling. A null systemName means the lookup runs on the
        /// local computer.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool LookupAccountSid([In][MarshalAs(UnmanagedType.LPWStr)] string systemName, IntPtr sid, [Out][MarshalAs(UnmanagedType.LPWStr)] StringBuilder name,
           ref int cbName, StringBuilder referencedDomainName, ref int cbReferencedDomainName, out int use);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool LookupAccountName([In][MarshalAs(UnmanagedType.LPWStr)] string systemName, [In][MarshalAs(UnmanagedType.LPWStr)] string accountName, IntPtr sid,
            ref int cbSid, StringBuilder referencedDomainName, ref int cbReferencedDomainName, out int use);


        /// <summary>
        /// On success, pPtrSid points to newly allocated native memory holding the SID in string
        /// form.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool ConvertSidToStringSid(IntPtr sid, out IntPtr pPtrSid);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool ConvertStringSidToSid([In][MarshalAs(UnmanagedType.LPWStr)] string pStringSid, ref IntPtr sid);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool IsValidSid(IntPtr sid);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern int GetLengthSid(IntPtr sid);

        /// <summary>
        /// Translates a user name into a SID
        /// </summary>
        /// <param name="name">The name to translate</param>
        /// <returns>The sid on success, otherwise empty string</returns>
        public static string GetSid(string name)
        {
            // Zero sizes and a null SID pointer make the first LookupAccountName call a size query
            // only.
            IntPtr pUserSid = IntPtr.Zero;
            int cbUserSid = 0;
            int use = 0;
            int cbReferencedDomainName = 0;
            StringBuilder referencedDomainName = new StringBuilder();

            // Null names and whitespace-only names both end up empty and return early, without any
            // native call.
            name = name?.Trim() ?? string.Empty;

            if (string.IsNullOrEmpty(name))
            {
                return string.Empty;
            }

            try
            {
                // First time to get the sizes of the user sid and the domain name buffersize
                LookupAccountName(null, name, pUserSid, ref cbUserSid, referencedDomainName, ref cbReferencedDomainName, out use);

                // The size query is expected to fail with 122 after writing the required sizes;
                // any other outcome, such as an unknown account, returns empty before anything is
                // allocated.
                if (Marshal.GetLastWin32Error() != 122) //ERROR_INSUFFICIENT_BUFFER
                {
                    // error
                    return string.Empty;
                }

                // Size of domain name is in character not bytes ( 1 char = 2 bytes ) so use the size directly
                referencedDomainName = new StringBuilder(cbReferencedDomainName);
                // cbUserSid is the byte count reported by the first call; the finally block below
                // frees this buffer.
                pUserSid = Marshal.AllocHGlobal(cbUserSid);

                try
                {
                    // Now we have the required buffersize, get the SID
                    if (!LookupAccountName(null, name, pUserSid, ref cbUserSid, referencedDomainName, ref cbReferencedDomainName, out use))
                    {
                        Marshal.GetLastWin32Error();
                        return string.Empty;
                    }

                    // Now translate it to a string that we can read.
                    if (!ConvertSidToStringSid(pUserSid, out IntPtr ptrSid))
                    {
                        Marshal.GetLastWin32Error();
                        return string.Empty;
                    }

                    string sid = Marshal.PtrToStringAuto(ptrSid);
                    if (sid == null) { sid = string.Empty; }


                    Marshal.FreeHGlobal(ptrSid);

                    return sid;
                }
                finally
                {
                    // Runs on every exit after allocation, including the early empty returns
                    // inside the try.
                    if (pUserSid != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(pUserSid);
                    }
                }
            }
            catch
            {
                // Any exception, including a failed allocation, yields empty, the same as the
                // other failure results.
                return string.Empty;
            }
        }

        /// <summary>
        /// Resolves a SID string to an account name. Blank-domain, NT AUTHORITY and BUILTIN
        /// accounts come back as the bare name, and all others as DOMAIN\name. On any failure it
        /// returns the cleaned SID string instead of empty.
        /// </summary>
        public static string GetName(string sid)
        {
            IntPtr pSid = IntPtr.Zero;

            int cbSystemName = 0;
            int cbReferencedDomainName = 0;
            int peUse;

            StringBuilder referencedDomainName = new StringBuilder();
            StringBuilder systemName = new StringBuilder();



            try
            {
                // Every '*' is removed, so "*S-1-5-21-..." is looked up as "S-1-5-21-..."; a null
                // input becomes empty and returns early.
                sid = sid?.Replace("*", string.Empty) ?? string.Empty;

                if (string.IsNullOrEmpty(sid))
                {
                    return string.Empty;
                }


                // On success pSid points to native memory that the finally block
                // releases.
                if (!ConvertStringSidToSid(sid, ref pSid))
                {
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }

                try
                {
                    // Size query: with zero-length buffers the call fails with 122 and sets both
                    // lengths; any other error aborts the lookup through the outer catch.
                    if (!LookupAccountSid(null, pSid, systemName, ref cbSystemName, referencedDomainName, ref cbReferencedDomainName, out peUse))
                    {
                        int errorCode = Marshal.GetLastWin32Error();

                        if (errorCode != 122)  //ERROR_INSUFFICIENT_BUFFER
                        {
                            throw new System.ComponentModel.Win32Exception(errorCode);
                        }
                    }

                    // system name and name length buffers
                    referencedDomainName = new StringBuilder(cbReferencedDomainName);
                    // Both buffers are sized in characters from the lengths that the size query
                    // reported.
                    systemName = new StringBuilder(cbSystemName);

                    if (!LookupAccountSid(null, pSid, systemName, ref cbSystemName, referencedDomainName, ref cbReferencedDomainName, out peUse))
                    {
                        throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                    }

                    string domain = referencedDomainName.ToString();

                    // Some SIDs (for example NT AUTHORITY\SYSTEM) return a blank domain
                    // if its a system domain then just return the username which corresponds to prior behaviour of this function.
                    if (string.IsNullOrEmpty(domain) || domain == "NT AUTHORITY" || domain == "BUILTIN")
                    {
                        return systemName.ToString();
                    }
                    else
                    {
                        // A domain D and a name N give "D\N".
                        return domain + "\\" + systemName;
                    }
                }
                finally
                {
                    // Frees the buffer filled by ConvertStringSidToSid, both on success and when
                    // an error is thrown.
                    if (pSid != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(pSid);
                    }
                }
            }
            catch
            {
                // Returns the SID with '*' stripped, so callers still have the SID to show when no
                // name resolves.
                return sid;
            }
        }

        /// <summary>
        /// Resolves a native SID to "DOMAIN\name". It starts from 64-character buffers, so a lookup
        /// whose name and domain fit needs only one call; on any failure it returns empty.
        /// </summary>
        public static string GetUserNameFromSID(IntPtr lpSid)
        {
            int name_length = 64;
            int domain_length = 64;
            int sid_use;
            StringBuilder name = new StringBuilder(name_length);
            StringBuilder domain = new StringBuilder(domain_length);

            try
            {

                if (!LookupAccountSid(null, lpSid, name, ref name_length, domain, ref domain_length, out sid_use))
                {
                    int error = Marshal.GetLastWin32Error();
                    // if buffer too small, expand and redo
                    if (error == 122)  //ERROR_INSUFFICIENT_BUFFER
                    {
                        name = new StringBuilder(name_length);
                        domain = new StringBuilder(domain_length);
                        if (!LookupAccountSid(null, lpSid, name, ref name_length, domain, ref domain_length, out sid_use))
                        {
                            error = Marshal.GetLastWin32Error();
                            throw new System.ComponentModel.Win32Exception(error);
                        }
                    }
                    else
                    {
                        throw new System.ComponentModel.Win32Exception(error);
                    }
                }
                // The separator is always added, so an empty domain yields "\name".
                return domain.ToString() + "\\" + name.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }


        /// <summary>
        /// Overload that returns the native SID for a SID string, or IntPtr.Zero for empty or
        /// unconvertible input. A non-zero result is owned by the caller, who must free it, as
        /// GetName does with Marshal.FreeHGlobal.
        /// </summary>
        public static IntPtr ConvertStringSidToSid(string sidToConvert)
        {
            IntPtr sid = IntPtr.Zero;

            try
            {
                if (string.IsNullOrEmpty(sidToConvert))
                {
                    return IntPtr.Zero;
                }

                if (!ConvertStringSidToSid(sidToConvert, ref sid))
                {
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }

                return sid;
            }
            catch
            {
                if (sid != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(sid);
                }

                return IntPtr.Zero;
            }
        }



        /// <summary>
        /// Resolves a native SID to "DOMAIN\name" the same way as GetUserNameFromSID, but lets
        /// Win32Exception escape instead of returning empty; IntPtr.Zero returns empty.
        /// </summary>
        public static string LookupAccountSidToName(IntPtr lpSid)
        {
            if (lpSid == IntPtr.Zero)
            {
                return string.Empty;
            }

            int nameLength = 0;
            int domainLength = 0;
            int sidUse;

            // Size query with null buffers: the result is discarded, and only the two lengths it
            // writes matter.
            _ = LookupAccountSid(null, lpSid, null, ref nameLength, null, ref domainLength, out sidUse);

            StringBuilder name = new StringBuilder(nameLength);
            StringBuilder domain = new StringBuilder(domainLength);


            if (!LookupAccountSid(null, lpSid, name, ref nameLength, domain, ref domainLength, out sidUse))
            {
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }

            return domain + "\\" + name;
        }
    }


    /// <summary>
    /// Parsed event record whose event data fields are keyed by name.
    /// </summary>
    public class TELLENOREventLogEntry
    {
        public string LogName { get; set; }
        public int EventId { get; set; }
        public long RecordNumber { get; set; }
        public EventLogEntryType EntryType { get; set; }
        public DateTime TimeGenerated { get; set; }
        public string MachineName { get; set; }
        public string Xml { get; set; }
        public Dictionary<string, string> EventData { get; set; }

        public TELLENOREventLogEntry()
        {
            // Case-insensitive keys let "targetusername" and "TargetUserName" reach the same
            // entry.
            EventData = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        public override string ToString()
        {
            // string.Join formats each pair as "[key, value]", for example "EventData: [LogonType,
            // 3], [TargetUserName, x]".
            return $"EventId: {EventId}, LogName: {LogName}, EventData: {string.Join(", ", EventData)}";
        }
    }
}
