// Does the caller's part: in use, a COM client creates TFSWrapper and calls it in this order.
// Usage: example <collection address> <project> <type> <title> <description> [attachment]
using System;
using jp.co.fentefen.slp;

TFSWrapper wrapper = new TFSWrapper();
Console.WriteLine("EnumProjects:\n" + wrapper.EnumProjects(args[0]));
Console.WriteLine("EnumWorkItemTypes:\n" + wrapper.EnumWorkItemTypes(args[1]));
Console.WriteLine("EnumFields:\n" + wrapper.EnumFields(args[1], args[2]));
Console.WriteLine("AddWorkItem:\n" + wrapper.AddWorkItem(args[1], args[2], args[3], args[4], args.Length > 5 ? args[5] : null));
