/*
 * Defines two separate sets of numeric result codes as constants. One is a small int set where
 * zero means success and each negative value marks a kind of failure. The other is an Int64 set
 * whose values share the 0x800666 prefix and count up in the low byte.
 */
using System;

namespace TalmeVio
{
    class ErrorCodes
    {
        /// <summary>
        /// In the int set success is 0 and the four failures take distinct values from -1 to -4, so
        /// a result can be tested for success by comparing it with zero.
        /// </summary>
        public const int ERRCODE_EX_SUCCEEDED = 0;
        public const int ERRCODE_EX_FAILED = -1;
        public const int ERRCODE_EX_NOTFOUND = -2;
        public const int ERRCODE_EX_ERRARGUMENT = -3;
        public const int ERRCODE_EX_UNIMPLEMENTED = -4;
        /// <summary>
        /// These are declared as Int64 because 0x80066600 and above exceed int.MaxValue. Even the
        /// success code here is nonzero, so codes from this set cannot be tested against zero like
        /// the int set.
        /// </summary>
        public const Int64 ERRCODE_SUCCEEDED = 0x80066600;
        public const Int64 ERRCODE_FAILED = 0x80066601;
        public const Int64 ERRCODE_NOSELECTCERT = 0x80066602;
        public const Int64 ERRCODE_NOFILENAME = 0x80066603;
        public const Int64 ERRCODE_NOPASSWORD = 0x80066604;
        public const Int64 ERRCODE_BADDOCUMENT = 0x80066605;
        public const Int64 ERRCODE_ERRORPIN = 0x80066606;
        public const Int64 ERRCODE_SAMEFILENAME = 0x80066607;
        public const Int64 ERRCODE_OUTOFPAGENUM = 0x80066608;
        public const Int64 ERRCODE_NODEVICE = 0x80066609;
        public const Int64 ERRCODE_ERRORMODE = 0x8006660A;
        public const Int64 ERRCODE_SETCERTFAILED = 0x8006660B;
        public const Int64 ERRCODE_NOIMAGE = 0x8006660C;
        public const Int64 ERRCODE_INVALIDFIELDNAME = 0x8006660D;
        public const Int64 ERRCODE_ERRORHASH = 0x8006660E;
        public const Int64 ERRCODE_NOSRCFILE = 0x8006660F;
        public const Int64 ERRCODE_FILEOPENED = 0x80066610;
        //证书校验新增错误码
        public const Int64 ERRCODE_NOCRLURL = 0x80066611;
        public const Int64 ERRCODE_CERTREVOKED = 0x80066612;
        public const Int64 ERRCODE_CRLURLNOTFOUND = 0x80066613;
        public const Int64 ERRCODE_GETCRLFAILED = 0x80066614;
        /// <summary>
        /// The values go from 0x80066614 straight to 0x80066616; no constant here is assigned
        /// 0x80066615.
        /// </summary>
        public const Int64 ERRCODE_FIELDEXCLUDED = 0x80066616;
        public const Int64 ERRCODE_SRCCONFLICT = 0x80066617;
    }
}
