/*
 * Defines the two kinds of update manifest file entry: New as 0 and Delete as 1.
 */
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;

namespace SyneLix
{
    public enum UpdateManifestFileType
    {
        New = 0,
        Delete = 1
    }
    
}
