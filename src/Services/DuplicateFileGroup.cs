/*
 * Holds the CleanItem files that share one Hash value, plus a wasted-space total set by whoever
 * builds the group.
 */
using System.Text.Json;
using System.Security.Cryptography;
using System.Collections.Generic;
using CleanMaster.Models;

namespace CleanMaster.Services;

public class DuplicateFileGroup
{
    public string Hash { get; set; }
    public List<CleanItem> Files { get; set; } = new();
    public long TotalWastedSpace { get; set; }
}
