/*
 * Declares immutable record shapes for a supplier capture: the submitted recording with its HAR
 * JSON and task evidence, the receipt returned for it, stored metadata with status and expiry, and
 * small id and review payloads.
 */
using System;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using NpgsqlTypes;

namespace TedarikciPlus;

/// <summary>
/// Har is kept as a raw JsonElement, so this type places no checks on its structure.
/// </summary>
internal sealed record SupplierCaptureSubmission(Guid Id, string Name, string PortalUrl, string[] AllowedOrigins, DateTimeOffset StartedAt, DateTimeOffset FinishedAt, CaptureTaskEvidence[] Tasks, JsonElement Har);
internal sealed record SupplierCaptureReceipt(Guid Id, string Sha256, int Entries, DateTimeOffset ReceivedAt);
internal sealed record SupplierCaptureInfo(Guid Id, Guid RequestId, string Name, string PortalUrl, string SubmittedBy, DateTimeOffset ReceivedAt, DateTimeOffset ExpiresAt, string Status, string Note, int Entries, int Bytes, string Sha256, bool Available, CaptureTaskEvidence[] Tasks);
internal sealed record SupplierCaptureId(Guid Id);
internal sealed record SupplierCaptureReview(Guid Id, string Status, string Note);
