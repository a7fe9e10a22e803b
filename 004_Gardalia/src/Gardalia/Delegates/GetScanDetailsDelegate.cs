/*
 * Reports scan root, nullable last and next scan times and current folder, with a bool result.
 */
using System;

namespace Gardalia.Delegates
{
	public delegate bool GetScanDetailsDelegate( out string rootpath, out DateTime? LastScan, out DateTime? NextScan, out string currentfolder );
}
