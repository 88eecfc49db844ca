/*
 * Defines interop structs: an image with a width, a height and a data pointer, and a list made of
 * an array pointer and a count.
 */
using BatchPrint.Base;
using Helper.Common;
using System;
using System.Printing;


namespace BatchPrint.Controllers
{
    public struct OfdImageInfo
    {
        public uint width;
        public uint height;
        public IntPtr data;
    };

    public struct OfdImageInfoList
    {
        public IntPtr images;
        public uint count;
    };
}
