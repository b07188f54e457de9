/*
 * Prints, for the file named by the first argument, whether the factory can open it, then its
 * descriptor, its fuller file info and its project ID, passing the same path to each call.
 */
using FTM.Data.DB.DDA;
using System;

namespace FTM.Data.DB.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var factory = new DdaProviderFactory();
            Console.WriteLine("CanOpen: {0}", factory.CanOpen(args[0]));

            FileDescriptor fd = factory.GetFileDescriptor(args[0]);
            Console.WriteLine("Descriptor: version {0}, revision {1}", fd.Version, fd.Revision);

            FtmFileInfo ffi = factory.GetFileInfo(args[0]);
            // HomePersonName can be null, and string formatting then prints an empty field in its
            // place.
            Console.WriteLine("Info: version {0}, revision {1}, people {2}, media {3}, home person {4}", ffi.Version, ffi.Revision, ffi.PeopleCount, ffi.MediaCount, ffi.HomePersonName);

            Console.WriteLine("Project ID: {0}", factory.GetProjectID(args[0]));
        }
    }
}
