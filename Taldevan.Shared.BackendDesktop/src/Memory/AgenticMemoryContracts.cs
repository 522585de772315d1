/*
 * Immutable records for agentic memory documents: a summary that leaves out owner IDs and content
 * for listings, a full document, a list wrapper, and an upsert request holding only title,
 * abstract and content.
 */
using System;
using System.Collections.Generic;

namespace Taldevan.Shared.BackendDesktop.Memory;

public sealed record AgenticMemoryDocumentSummaryDto(Guid Id, string Kind, string Slug, string Title, string Abstract, int TokenCount, DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt);
public sealed record AgenticMemoryDocumentDto(Guid Id, Guid CharacterId, Guid UserId, string Kind, string Slug, string Title, string Abstract, string Content, int TokenCount, DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt);
public sealed record AgenticMemoryDocumentsResponse(IReadOnlyList<AgenticMemoryDocumentSummaryDto> Documents);
public sealed record AgenticMemoryDocumentUpsertRequest(string Title, string Abstract, string Content);
