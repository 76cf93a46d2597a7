/*
 * Keeps a database journal of the documents sent to the Számlázz.hu Agent, from the pending record
 * through each send attempt to the answer, and reads it back by id, order, date or search text. A
 * caller adds a pending document, calls BeginAttempt before each send and RecordAnswer afterwards;
 * RecordAnswer then links the document to the one it corrects, cancels or repeats. Every write
 * runs inside Write, which takes one static lock and opens a fresh PluginDbContext for that call
 * only, while reads open their own context without the lock. Clean-up reads candidate orders once,
 * then deletes each order in its own write after checking it again.
 */
namespace Resto.Front.Api.SzamlazzInvocePlugin.DAL.Storage
{
    using System;
    using System.Collections.Generic;
    using System.Data.Entity;
    using System.Data.Entity.Infrastructure;
    using System.Linq;

    using Services.Szamlazz;
    using Services.Szamlazz.Model;
    using Services.Time;

    using Entities;
    using Extensions;
    using Storage.Model;

    using DocumentKind = Entities.DocumentKind;

    /// <summary>
    /// Stores the documents sent to the Számlázz.hu Agent and the answers to them.
    /// </summary>
    internal class InvoiceStorage : IInvoiceStorage, IInvoiceJournalCleanup
    {
        /// <summary>
        /// Static, so writes from every instance in the process wait for each other; the duplicate
        /// external id check in AddRecord and the attempt counting rely on no other writer running
        /// between their query and their save. Reads do not take it.
        /// </summary>
        private static readonly object WriteLock = new object();

        /// <summary>
        /// The number of tries after which a failed document is no longer sent again on its own: a
        /// document that fails again and again needs a person, not another try.
        /// </summary>
        public const int MaxAttempts = 5;

        /// <summary>
        /// Source of every stored timestamp: CreatedAt, LastAttemptAt and AnsweredAt are all taken
        /// from its UtcNow.
        /// </summary>
        private readonly IClock _clock;

        public InvoiceStorage(IClock clock)
        {
            _clock = clock;
        }

        /// <summary>
        /// All argument rules are checked before any context is opened, so a rejected call touches
        /// no database; the rules that need stored rows (the corrected invoice, the prepayments)
        /// are checked later in AddInvoice under the write lock.
        /// </summary>
        public StoredInvoice AddPendingInvoice(
            Guid orderId,
            InvoiceDocument document,
            int? relatedInvoiceId = null,
            IReadOnlyCollection<int> prepaymentIds = null)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            if (document.Lines == null || document.Lines.Count == 0)
                throw new ArgumentException("An invoice needs at least one line", nameof(document));

            var kind = document.Kind.ToDocumentKind();
            if (kind == DocumentKind.Correction && !relatedInvoiceId.HasValue)
                throw new ArgumentException("A corrective invoice needs the corrected invoice", nameof(relatedInvoiceId));
            if (kind != DocumentKind.Correction && relatedInvoiceId.HasValue)
                throw new ArgumentException($"{kind} does not refer to another document", nameof(relatedInvoiceId));
            // With prepaymentIds null, prepaymentIds?.Count is null and null > 0 is false, so a
            // null or empty collection passes for every kind; only a non-empty one is limited to
            // final invoices.
            if (kind != DocumentKind.Final && prepaymentIds?.Count > 0)
                throw new ArgumentException($"{kind} does not deduct prepayments", nameof(prepaymentIds));

            return Write(context => AddInvoice(context, kind, orderId, document, relatedInvoiceId, prepaymentIds));
        }

        /// <summary>
        /// The reversed document must exist and allow reversal, and it may have no active reversal
        /// yet; AddReversal checks both inside the write.
        /// </summary>
        public StoredInvoice AddPendingReversal(int invoiceId, DateTime date, string externalId = null)
        {
            return Write(context => AddReversal(context, invoiceId, date, externalId));
        }

        /// <summary>
        /// With invoiceId the deletion copies buyer, order and negated totals from that issued
        /// document; without it only the order number identifies what is deleted, so it must not be
        /// blank.
        /// </summary>
        public StoredInvoice AddPendingProFormaDeletion(
            Guid orderId,
            string orderNumber,
            int? invoiceId,
            DateTime date,
            string externalId = null)
        {
            return Write(context => AddProFormaDeletion(context, orderId, orderNumber, invoiceId, date, externalId));
        }

        /// <summary>
        /// Must be called before every send: RecordAnswer refuses a document whose Attempts is
        /// still zero.
        /// </summary>
        public StoredInvoice BeginAttempt(int id)
        {
            return Write(context => BeginAttempt(context, id));
        }

        /// <summary>
        /// The answer is checked here rather than in the write, so a null answer throws
        /// ArgumentNullException instead of reaching the context.
        /// </summary>
        public StoredInvoice RecordAnswer(int id, DocumentAnswer answer)
        {
            if (answer == null) throw new ArgumentNullException(nameof(answer));

            return Write(context => RecordAnswer(context, id, answer));
        }

        /// <summary>
        /// Find throws InvoiceStorageException when the id is not stored, so the path is never set
        /// on a missing document.
        /// </summary>
        public void SetPdfPath(int id, string pdfPath)
        {
            Write(context =>
            {
                var record = Find(context, id);
                record.PdfPath = pdfPath.TrimToNull();
                return context.SaveChanges();
            });
        }

        // ##### Deleting finished orders #####

        public InvoiceCleanupResult DeleteFinishedBefore(DateTime before, Func<Guid, bool> isOrderOpen)
        {
            if (isOrderOpen == null) throw new ArgumentNullException(nameof(isOrderOpen));

            // Only the date part counts and rows must be dated strictly before it, so a before
            // value at any hour of a day keeps every document dated that day.
            var cutoff = before.Date;
            var result = new InvoiceCleanupResult();
            // Candidates come from a single read; each order is then deleted in its own Write, so
            // the lock is held for one order at a time and other writers can run between orders.
            var orderIds = Read(context => CleanupCandidates(context, cutoff, result));

            foreach (var orderId in orderIds)
            {
                // The open check calls back into the front outside any lock or context; an order
                // it keeps is counted in the result and not deleted.
                if (KeepsOpenOrder(orderId, isOrderOpen, result))
                    continue;

                Write(context => DeleteOrder(context, orderId, cutoff, result));
            }

            return result;
        }

        // ##### Writing #####

        private StoredInvoice AddInvoice(
            PluginDbContext context,
            DocumentKind kind,
            Guid orderId,
            InvoiceDocument document,
            int? relatedInvoiceId,
            IReadOnlyCollection<int> prepaymentIds)
        {
            // The id is written back into the caller's document, so the document that is sent
            // carries the same external id as the stored record; when the trimmed value is null a
            // new one is generated.
            document.ExternalId = document.ExternalId.TrimToNull() ?? NewExternalId();

            var record = NewRecord(kind, orderId, document.OrderNumber, document.ExternalId, document.Date);
            record.PaymentMethod = document.PaymentMethod;
            record.Comment = document.Comment;
            record.RelatedInvoiceNumber = document.RelatedInvoiceNumber.TrimToNull();
            record.SetBuyer(document.Buyer);
            SetLines(record, document.Lines);

            // A correction may only point at a document that succeeded or was already corrected;
            // if the caller named a corrected invoice number it must match the stored one, and the
            // stored number then overwrites both the record and the caller's document.
            if (kind == DocumentKind.Correction)
            {
                var original = Find(context, relatedInvoiceId.Value);

                var status = original.Status();
                if (status != DocumentStatus.Success && status != DocumentStatus.Corrected)
                    throw new InvoiceStorageException($"Document {original.Id} cannot be corrected: it is {status}");

                if (record.RelatedInvoiceNumber != null
                    && record.RelatedInvoiceNumber != original.InvoiceNumber)
                {
                    throw new InvoiceStorageException(
                        $"Corrected invoice number {record.RelatedInvoiceNumber} is not the number of document {original.Id}");
                }

                record.RelatedInvoiceId = original.Id;
                record.RelatedInvoiceNumber = original.InvoiceNumber;
                document.RelatedInvoiceNumber = original.InvoiceNumber;
            }

            // Each prepayment must be an issued prepayment of this same order that no active final
            // invoice has deducted yet. Nothing is marked until AddRecord runs, so an id given
            // twice passes both times and is simply pointed at the new record twice.
            var prepayments = new List<InvoiceRecord>();
            foreach (var id in prepaymentIds ?? Array.Empty<int>())
            {
                var prepayment = Find(context, id);
                if (prepayment.Kind != DocumentKind.Prepayment || prepayment.OrderId != orderId)
                    throw new InvoiceStorageException($"Document {id} is not a prepayment of order {orderId}");
                if (!prepayment.IsIssued())
                    throw new InvoiceStorageException($"Prepayment {id} is {prepayment.Status()}");

                var existing = FinalOf(context, prepayment);
                if (existing != null)
                    throw new InvoiceStorageException($"Prepayment {id} is already deducted by document {existing.Id}");

                prepayments.Add(prepayment);
            }

            return AddRecord(context, record, prepayments);
        }

        /// <summary>
        /// Reversals carry no lines, only the original's buyer, payment method, link and negated
        /// totals.
        /// </summary>
        private StoredInvoice AddReversal(PluginDbContext context, int invoiceId, DateTime date, string externalId)
        {
            var original = Find(context, invoiceId);

            var originalModel = original.ToModel();
            if (!originalModel.CanBeReversed)
                throw new InvoiceStorageException($"{original.Kind} {invoiceId} cannot be reversed: it is {originalModel.Status}");

            // IsActive is computed on the model and cannot be translated into SQL, so the
            // reversals of this document are fetched first and filtered in memory; a reversal that
            // is no longer active does not block a new one.
            var existing = context.Invoices
                .Where(i => i.Kind == DocumentKind.Reverse && i.RelatedInvoiceId == invoiceId)
                .AsEnumerable()
                .FirstOrDefault(i => i.ToModel().IsActive);
            if (existing != null)
                throw new InvoiceStorageException($"Document {invoiceId} already has reversal {existing.Id} ({existing.Status()})");

            var record = NewRecord(DocumentKind.Reverse, original.OrderId, original.OrderNumber, externalId, date);
            record.SetBuyer(original.ToBuyer());
            record.PaymentMethod = original.PaymentMethod;
            record.RelatedInvoiceId = original.Id;
            record.RelatedInvoiceNumber = original.InvoiceNumber;
            // Totals are the original's with the sign flipped: a gross total of 1270 becomes
            // -1270, net and VAT likewise.
            record.NetTotal = -original.NetTotal;
            record.VatTotal = -original.VatTotal;
            record.GrossTotal = -original.GrossTotal;

            return AddRecord(context, record);
        }

        private StoredInvoice AddProFormaDeletion(
            PluginDbContext context,
            Guid orderId,
            string orderNumber,
            int? invoiceId,
            DateTime date,
            string externalId)
        {
            // The kind is fixed to ProFormaDelete here; the order id and number passed in are used
            // only when no document is named.
            var record = NewRecord(DocumentKind.ProFormaDelete, orderId, orderNumber, externalId, date);

            if (invoiceId.HasValue)
            {
                var original = Find(context, invoiceId.Value);

                // Only an issued document can be deleted; its order id and number then replace the
                // ones the caller passed.
                if (!original.IsIssued())
                    throw new InvoiceStorageException($"Document {original.Id} cannot be deleted: it is {original.Status()}");

                record.SetBuyer(original.ToBuyer());
                record.OrderId = original.OrderId;
                record.OrderNumber = original.OrderNumber;
                record.RelatedInvoiceId = original.Id;
                record.RelatedInvoiceNumber = original.InvoiceNumber;
                record.NetTotal = -original.NetTotal;
                record.VatTotal = -original.VatTotal;
                record.GrossTotal = -original.GrossTotal;
            }
            else if (record.OrderNumber == null)
            {
                throw new ArgumentException("Either the document or the order number is needed", nameof(orderNumber));
            }

            return AddRecord(context, record);
        }

        /// <summary>
        /// Only Pending and Error documents are sent again, and at most MaxAttempts times: the
        /// fifth call raises Attempts from 4 to 5, and a sixth call throws.
        /// </summary>
        private StoredInvoice BeginAttempt(PluginDbContext context, int id)
        {
            var record = Find(context, id);

            var status = record.Status();
            if (status != DocumentStatus.Pending && status != DocumentStatus.Error)
                throw new InvoiceStorageException($"Document {id} is {status}, it is not sent again");

            if (record.Attempts >= MaxAttempts)
                throw new InvoiceStorageException($"Document {id} has used all {MaxAttempts} attempts");

            record.Attempts++;
            record.LastAttemptAt = _clock.UtcNow;
            // The previous answer is cleared, so until RecordAnswer runs the document no longer
            // shows the earlier error.
            record.AnsweredAt = null;
            record.IsSuccess = false;
            record.ErrorCode = null;
            record.ErrorMessage = null;
            record.ErrorKind = AgentErrorKind.None;

            context.SaveChanges();

            PluginContext.Log.DebugInfo("Attempt", new { Id = record.Id, record.Kind, record.Attempts });

            return record.ToModel();
        }

        /// <summary>
        /// Needs a prior BeginAttempt. A document that already succeeded or is a duplicate keeps
        /// its first answer and the new one is only logged; a document whose last answer was a
        /// failure takes the new answer.
        /// </summary>
        private StoredInvoice RecordAnswer(PluginDbContext context, int id, DocumentAnswer answer)
        {
            var record = Find(context, id);
            if (record.Attempts == 0)
                throw new InvoiceStorageException($"Document {id} has no attempt to answer (BeginAttempt)");

            if (record.DuplicateOfId != null || (record.AnsweredAt != null && record.IsSuccess))
            {
                // An answer that arrives after a network failure may be repeated. The first one
                // is the truth: the document is not answered again.
                PluginContext.Log.DebugWarn(
                    $"Answer to document {id} ignored: it is {record.Status()}", answer);

                return record.ToModel();
            }

            record.AnsweredAt = _clock.UtcNow;
            record.IsSuccess = answer.IsSuccess;
            // A missing invoice number, document id or outstanding amount in the answer keeps the
            // stored value; on success the error fields are cleared.
            record.InvoiceNumber = answer.InvoiceNumber.TrimToNull() ?? record.InvoiceNumber;
            record.DocumentId = answer.DocumentId ?? record.DocumentId;
            record.Outstanding = answer.Outstanding ?? record.Outstanding;
            record.ErrorCode = answer.IsSuccess ? null : answer.ErrorCode;
            // Long messages are cut to their first 1000 characters by Truncate.
            record.ErrorMessage = answer.IsSuccess ? null : Truncate(answer.ErrorMessage, 1000);
            record.ErrorKind = answer.IsSuccess ? AgentErrorKind.None : answer.ErrorKind;

            // Only a successful answer links documents: a number already held by another
            // successful, non-duplicate document makes this one its duplicate, otherwise the
            // document it corrects or cancels is updated.
            if (answer.IsSuccess)
            {
                // Szamlazz.hu numbers the documents: a number that is already stored was issued
                // before.
                var original = record.InvoiceNumber == null
                    ? null
                    : context.Invoices.FirstOrDefault(i =>
                        i.Id != record.Id && i.InvoiceNumber == record.InvoiceNumber && i.IsSuccess
                        && i.DuplicateOfId == null);

                if (original != null)
                    MarkDuplicate(context, record, original);
                else
                    MarkRelated(context, record);
            }

            // One save stores the answer together with the duplicate or related changes made
            // above.
            context.SaveChanges();

            var result = record.ToModel();
            PluginContext.Log.DebugInfo("Answer", new { result.Id, result.Kind, result.Status, result.InvoiceNumber, result.DuplicateOfId, result.ErrorCode, result.ErrorMessage, result.ErrorKind });

            return result;
        }

        // ##### Deleting: the candidates are looked for per order, the whole order must be finished #####

        /// <summary>
        /// The orders whose documents are all finished and older than the cutoff, newest order
        /// first: an order with a single document that is kept back keeps all its documents.
        /// </summary>
        private static List<Guid> CleanupCandidates(PluginDbContext context, DateTime cutoff, InvoiceCleanupResult result)
        {
            // The projection loads a few columns of every stored document; grouping and the
            // finished test then run in memory.
            var rows = CleanupRows(context.Invoices).ToList();

            var finished = new List<(Guid OrderId, int LastId)>();
            foreach (var order in rows.GroupBy(r => r.OrderId))
            {
                // An order whose documents are all on or after the cutoff is too recent and is
                // skipped without being counted.
                if (order.All(r => r.Date >= cutoff))
                    continue;

                // An order with any unfinished document, or with a recent one beside old ones, is
                // counted as kept.
                if (!CanBeRemoved(order, cutoff))
                {
                    result.KeptOrders++;
                    continue;
                }

                finished.Add((order.Key, order.Max(r => r.Id)));
            }

            // Ordered by each order's highest document id, newest first.
            return finished.OrderByDescending(c => c.LastId).Select(c => c.OrderId).ToList();
        }

        /// <summary>
        /// True only when every row is finished and dated before the cutoff; an empty set gives
        /// true, so DeleteOrder tests for no rows before calling it.
        /// </summary>
        private static bool CanBeRemoved(IEnumerable<CleanupRow> order, DateTime cutoff)
        {
            return order.All(r => r.IsFinished && r.Date < cutoff);
        }

        /// <summary>
        /// AsNoTracking keeps these rows out of the change tracker; only the columns that
        /// IsFinished and the grouping need are selected.
        /// </summary>
        private static IQueryable<CleanupRow> CleanupRows(IQueryable<InvoiceRecord> invoices)
        {
            return invoices.AsNoTracking().Select(i => new CleanupRow
            {
                Id = i.Id,
                OrderId = i.OrderId,
                Date = i.Date,
                AnsweredAt = i.AnsweredAt,
                IsSuccess = i.IsSuccess,
                DuplicateOfId = i.DuplicateOfId
            });
        }

        /// <summary>
        /// Returns true when the order must stay: either the front reports it open or the check
        /// throws, and each outcome is counted separately in the result.
        /// </summary>
        private static bool KeepsOpenOrder(Guid orderId, Func<Guid, bool> isOrderOpen, InvoiceCleanupResult result)
        {
            try
            {
                if (!isOrderOpen(orderId))
                    return false;

                result.OpenOrders++;
                PluginContext.Log.DebugInfo($"Order {orderId} is kept: it is still open in the front");

                return true;
            }
            catch (Exception e)
            {
                // A failed check keeps the order.
                result.UncheckedOrders++;
                PluginContext.Log.DebugWarn(
                    $"Order {orderId} is kept: the front could not tell whether it is open: {e.GetBaseException().Message}");

                return true;
            }
        }

        /// <summary>
        /// Runs inside the write lock and returns the number of documents removed, 0 when the order
        /// is kept. The rows are read again here because an answer may have arrived since the
        /// candidates were read.
        /// </summary>
        private static int DeleteOrder(PluginDbContext context, Guid orderId, DateTime cutoff, InvoiceCleanupResult result)
        {
            var rows = CleanupRows(context.Invoices.Where(i => i.OrderId == orderId)).ToList();
            if (rows.Count == 0)
                return 0;

            // An answer that came in after the candidates were read makes the order not deletable.
            if (!CanBeRemoved(rows, cutoff))
            {
                result.KeptOrders++;
                PluginContext.Log.DebugInfo($"Order {orderId} is kept: it has changed since the candidates were read");
                return 0;
            }

            var records = context.Invoices
                .Include(i => i.Lines)
                .Where(i => i.OrderId == orderId)
                .ToList();

            var ids = records.Select(r => r.Id).ToList();
            // A document of another order that points at one of these would be left with a link to
            // a removed row, so such an order is counted as linked and kept.
            if (IsLinkedFromAnotherOrder(context, orderId, ids))
            {
                result.LinkedOrders++;
                PluginContext.Log.DebugInfo($"Order {orderId} is kept: another order points at one of its documents");
                return 0;
            }

            var lines = records.SelectMany(r => r.Lines).ToList();

            // Clearing every link and saving first means no remaining row points at one being
            // removed when the rows go; if any save throws, disposing the uncommitted transaction
            // rolls it back.
            using (var transaction = context.Database.BeginTransaction())
            {
                // The links between the documents of the order are cleared before the rows are removed.
                foreach (var record in records)
                {
                    record.RelatedInvoiceId = null;
                    record.FinalInvoiceId = null;
                    record.CancelledById = null;
                    record.DuplicateOfId = null;
                }
                context.SaveChanges();

                context.InvoiceLines.RemoveRange(lines);
                context.Invoices.RemoveRange(records);
                context.SaveChanges();

                transaction.Commit();

                // The counters change only after the commit, so a failed delete is not counted.
                result.Orders++;
                result.Documents += records.Count;
                result.Lines += lines.Count;

                PluginContext.Log.DebugInfo(
                    $"Removed the documents of order {orderId}",
                    new
                    {
                        Documents = records.Select(r => new { r.Id, r.Kind, r.Date, r.InvoiceNumber }),
                        Lines = lines.Count
                    });

                return records.Count;
            }
        }

        /// <summary>
        /// True when any document of another order points at one of the given ids through any of
        /// the four links; ids.Contains is translated into an SQL IN list.
        /// </summary>
        private static bool IsLinkedFromAnotherOrder(PluginDbContext context, Guid orderId, List<int> ids)
        {
            return context.Invoices.Any(i =>
                i.OrderId != orderId
                && ((i.RelatedInvoiceId.HasValue && ids.Contains(i.RelatedInvoiceId.Value))
                    || (i.FinalInvoiceId.HasValue && ids.Contains(i.FinalInvoiceId.Value))
                    || (i.CancelledById.HasValue && ids.Contains(i.CancelledById.Value))
                    || (i.DuplicateOfId.HasValue && ids.Contains(i.DuplicateOfId.Value))));
        }

        /// <summary>
        /// Inserts the record and points each given prepayment at it, rejecting an external id that
        /// is already stored; the check runs under the write lock.
        /// </summary>
        private StoredInvoice AddRecord(
            PluginDbContext context,
            InvoiceRecord record,
            List<InvoiceRecord> prepayments = null)
        {
            if (context.Invoices.Any(i => i.ExternalId == record.ExternalId))
                throw new InvoiceStorageException($"External id {record.ExternalId} is already stored");

            // The record and the deduction of its prepayments are saved together: a final invoice
            // that leaves the prepayments open would be deducted twice on the next payment.
            using (var transaction = context.Database.BeginTransaction())
            {
                context.Invoices.Add(record);
                // The first save makes the database assign record.Id, which the prepayments need
                // as their FinalInvoiceId.
                context.SaveChanges();

                foreach (var prepayment in prepayments ?? new List<InvoiceRecord>())
                    prepayment.FinalInvoiceId = record.Id;

                context.SaveChanges();
                transaction.Commit();

                PluginContext.Log.DebugInfo("Pending",
                    new
                    {
                        record.Id,
                        record.Kind,
                        record.OrderId,
                        record.OrderNumber,
                        record.ExternalId,
                        record.RelatedInvoiceId,
                        record.RelatedInvoiceNumber,
                        record.GrossTotal,
                        Prepayments = prepayments?.Select(p => p.Id)
                    });

                return record.ToModel();
            }
        }

        /// <summary>
        /// Marks the record as a repeat of the original; the changes are saved by RecordAnswer's
        /// save.
        /// </summary>
        private static void MarkDuplicate(PluginDbContext context, InvoiceRecord record, InvoiceRecord original)
        {
            PluginContext.Log.DebugWarn(
                $"Document {record.Id} got the number of document {original.Id}", new { record.InvoiceNumber, record.Kind, OriginalKind = original.Kind });

            record.DuplicateOfId = original.Id;

            // The prepayments deducted by the duplicate count as deducted by the original document.
            var prepayments = context.Invoices.Where(i => i.FinalInvoiceId == record.Id).ToList();
            foreach (var prepayment in prepayments)
                prepayment.FinalInvoiceId = original.Id;
        }

        /// <summary>
        /// Nothing happens for a document without a related id or for kinds other than correction,
        /// reversal and pro forma deletion.
        /// </summary>
        private static void MarkRelated(PluginDbContext context, InvoiceRecord record)
        {
            if (record.RelatedInvoiceId == null)
                return;

            var related = Find(context, record.RelatedInvoiceId.Value);

            switch (record.Kind)
            {
                case DocumentKind.Correction:
                    related.IsCorrected = true;
                    break;
                case DocumentKind.Reverse:
                case DocumentKind.ProFormaDelete:
                    // The first cancelling document that succeeds is kept as the canceller; a
                    // later one leaves the link as it is.
                    if (related.CancelledById == null)
                        related.CancelledById = record.Id;
                    break;
            }
        }

        /// <summary>
        /// The date is cut to its date part and the external id, when blank after trimming, is
        /// generated here.
        /// </summary>
        private InvoiceRecord NewRecord(DocumentKind kind, Guid orderId, string orderNumber, string externalId, DateTime date)
        {
            return new InvoiceRecord
            {
                Kind = kind,
                OrderId = orderId,
                OrderNumber = orderNumber.TrimToNull(),
                ExternalId = externalId.TrimToNull() ?? NewExternalId(),
                CreatedAt = _clock.UtcNow,
                Date = date.Date
            };
        }

        /// <summary>
        /// The "N" format gives 32 hexadecimal digits without hyphens.
        /// </summary>
        private static string NewExternalId()
        {
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// The line totals are computed once and stored with the lines.
        /// </summary>
        private static void SetLines(InvoiceRecord record, IEnumerable<InvoiceLine> lines)
        {
            // Positions are numbered from 1 in the order the lines are given, and the record
            // totals are the sums of the computed line amounts.
            var position = 0;
            foreach (var line in lines)
            {
                var amounts = InvoiceLineCalculator.Calculate(line.Quantity, line.GrossAmount, line.VatCode);

                record.Lines.Add(new InvoiceLineRecord
                {
                    Position = ++position,
                    Name = line.Name,
                    Code = line.Code,
                    Quantity = line.Quantity,
                    Unit = line.Unit,
                    GrossAmount = line.GrossAmount,
                    VatCode = line.VatCode,
                    NetUnitPrice = amounts.NetUnitPrice,
                    Net = amounts.Net,
                    Vat = amounts.Vat,
                    Gross = amounts.Gross
                });
            }

            record.NetTotal = record.Lines.Sum(l => l.Net);
            record.VatTotal = record.Lines.Sum(l => l.Vat);
            record.GrossTotal = record.Lines.Sum(l => l.Gross);
        }

        /// <summary>
        /// A null value is returned as null; a 1500-character message with length 1000 keeps its
        /// first 1000 characters.
        /// </summary>
        private static string Truncate(string value, int length)
        {
            return value == null || value.Length <= length ? value : value.Substring(0, length);
        }

        // ##### Reading #####

        public StoredInvoice Get(int id)
        {
            // Returns null for an unknown id, whereas the private Find throws.
            return Read(context =>
            {
                var record = WithLines(context).FirstOrDefault(i => i.Id == id);
                return record == null ? null : record.ToModel();
            });
        }

        public StoredInvoice GetByExternalId(string externalId)
        {
            return Read(context =>
            {
                var record = WithLines(context).FirstOrDefault(i => i.ExternalId == externalId);
                return record == null ? null : record.ToModel();
            });
        }

        public List<StoredInvoice> GetByOrder(Guid orderId)
        {
            return Read(context => LoadOrder(context, orderId));
        }

        /// <summary>
        /// The newest issued sale or final invoice of the order, skipping any that is corrected and
        /// whose remainder, computed over all the order's documents, is zero; it returns null when
        /// none is left.
        /// </summary>
        public StoredInvoice GetLastActiveInvoice(Guid orderId)
        {
            return Read(context =>
            {
                var documents = LoadOrder(context, orderId);

                return documents
                    .Where(d => (d.Kind == DocumentKind.Sale || d.Kind == DocumentKind.Final) && d.IsIssued)
                    .OrderByDescending(d => d.Id)
                    .FirstOrDefault(d => !d.IsCorrected || !RemainderCalculator.Remainder(d, documents).IsZero);
            });
        }

        /// <summary>
        /// A prepayment stays open while no final invoice points at it or the one it points at is
        /// no longer active.
        /// </summary>
        public List<StoredInvoice> GetOpenPrepayments(Guid orderId)
        {
            return Read(context =>
            {
                var documents = LoadOrder(context, orderId);

                return documents
                    .Where(d => d.Kind == DocumentKind.Prepayment && d.IsIssued)
                    .Where(d =>
                    {
                        var final = documents.FirstOrDefault(f => f.Id == d.FinalInvoiceId);
                        return final == null || !final.IsActive;
                    })
                    .ToList();
            });
        }

        /// <summary>
        /// Returns null when the id is not stored; the whole order is loaded because the remainder
        /// is computed against the other documents of the order.
        /// </summary>
        public InvoiceRemainder GetRemainder(int invoiceId)
        {
            return Read(context =>
            {
                var orderId = context.Invoices
                    .Where(i => i.Id == invoiceId)
                    .Select(i => (Guid?)i.OrderId)
                    .FirstOrDefault();
                if (orderId == null)
                    return null;

                var documents = LoadOrder(context, orderId.Value);
                var invoice = documents.FirstOrDefault(d => d.Id == invoiceId);

                return invoice == null ? null : RemainderCalculator.Remainder(invoice, documents);
            });
        }

        /// <summary>
        /// Both bounds are cut to dates and included; a blank search is treated as none.
        /// </summary>
        public List<StoredInvoice> Find(DateTime from, DateTime to, string search = null)
        {
            return Read(context => FindDated(context, from.Date, to.Date, search.TrimToNull()));
        }

        private static List<StoredInvoice> FindDated(
            PluginDbContext context,
            DateTime fromDate,
            DateTime toDate,
            string search)
        {
            var invoices = context.Invoices
                .AsNoTracking()
                .Where(i => i.Date >= fromDate && i.Date <= toDate);

            // A document matches when the text occurs in any of the listed columns.
            if (search != null)
            {
                invoices = invoices.Where(i =>
                    i.InvoiceNumber.Contains(search)
                    || i.OrderNumber.Contains(search)
                    || i.RelatedInvoiceNumber.Contains(search)
                    || i.ExternalId.Contains(search)
                    || i.BuyerName.Contains(search)
                    || i.BuyerTaxNumber.Contains(search)
                    || i.BuyerEuTaxNumber.Contains(search));
            }

            // Newest first; the records are mapped to models in memory after the query runs.
            return invoices
                .OrderByDescending(i => i.Id)
                .AsEnumerable()
                .Select(i => i.ToModel())
                .ToList();
        }

        /// <summary>
        /// All documents of the order with their lines, oldest id first, without change tracking.
        /// </summary>
        private static List<StoredInvoice> LoadOrder(PluginDbContext context, Guid orderId)
        {
            return WithLines(context)
                .Where(i => i.OrderId == orderId)
                .OrderBy(i => i.Id)
                .AsEnumerable()
                .Select(i => i.ToModel())
                .ToList();
        }

        private static IQueryable<InvoiceRecord> WithLines(PluginDbContext context)
        {
            return context.Invoices.AsNoTracking().Include(i => i.Lines);
        }

        // ##### Contexts #####

        private static T Read<T>(Func<PluginDbContext, T> read)
        {
            using (var context = new PluginDbContext())
                return read(context);
        }

        /// <summary>
        /// The lock is held for the whole life of the context. Validation and update failures
        /// become InvoiceStorageException with their messages; any other exception, including the
        /// storage's own, passes through unchanged.
        /// </summary>
        private static T Write<T>(Func<PluginDbContext, T> write)
        {
            lock (WriteLock)
            {
                try
                {
                    using (var context = new PluginDbContext())
                        return write(context);
                }
                catch (System.Data.Entity.Validation.DbEntityValidationException e)
                {
                    var errors = e.EntityValidationErrors.SelectMany(x => x.ValidationErrors);
                    throw new InvoiceStorageException("Invalid document: " + string.Join("; ", errors.Select(x => $"{x.PropertyName}: {x.ErrorMessage}")), e);
                }
                catch (DbUpdateException e)
                {
                    throw new InvoiceStorageException("Document not stored: " + e.GetBaseException().Message, e);
                }
            }
        }

        /// <summary>
        /// Returns a tracked record with its lines, so changes to it are saved by the caller's
        /// SaveChanges; an unknown id throws.
        /// </summary>
        private static InvoiceRecord Find(PluginDbContext context, int id)
        {
            return context.Invoices.Include(i => i.Lines).FirstOrDefault(i => i.Id == id)
                   ?? throw new InvoiceStorageException($"Document {id} is not stored");
        }

        /// <summary>
        /// A prepayment whose final invoice is no longer active counts as not deducted and can be
        /// deducted again.
        /// </summary>
        private static InvoiceRecord FinalOf(PluginDbContext context, InvoiceRecord prepayment)
        {
            if (prepayment.FinalInvoiceId == null)
                return null;

            var record = Find(context, prepayment.FinalInvoiceId.Value);
            return record.ToModel().IsActive ? record : null;
        }

        /// <summary>
        /// A row of an order's documents slimmed down to what clean-up needs: the database can not
        /// translate the domain properties into SQL.
        /// </summary>
        private sealed class CleanupRow
        {
            public int Id { get; set; }

            public Guid OrderId { get; set; }

            public DateTime Date { get; set; }

            public DateTime? AnsweredAt { get; set; }

            public bool IsSuccess { get; set; }

            public int? DuplicateOfId { get; set; }

            /// <summary>
            /// A duplicate or a successful answer finishes a document; one that is unanswered or
            /// failed keeps its whole order from clean-up.
            /// </summary>
            public bool IsFinished => DuplicateOfId != null || (AnsweredAt != null && IsSuccess);
        }
    }
}
