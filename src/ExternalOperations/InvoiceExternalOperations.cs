/*
 * Issues, reverses and retries invoice documents for orders. Each public operation first validates
 * the request and looks for a stored document with the same external id. It then reads the order's
 * stored documents to decide what to issue, stores a pending document, sends it by id through the
 * sender, and maps the stored result to a DocumentResponse. Final invoices deduct the order's open
 * prepayments, or become a sale when there are none. A reversal of an invoice that can no longer
 * be reversed becomes a correction of its remainder. Retries resend only pending or failed
 * documents, after rechecking that they still make sense and, when the last outcome is unknown,
 * querying first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.SzamlazzInvocePlugin.DAL.Entities;
using Resto.Front.Api.SzamlazzInvocePlugin.DAL.Storage;
using Resto.Front.Api.SzamlazzInvocePlugin.DAL.Storage.Model;
using Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations.DTO;
using Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations.Sending;
using Resto.Front.Api.SzamlazzInvocePlugin.Extensions;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.Model;

namespace Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations
{
    /// <summary>
    /// Jegykiadás és sztornó akciók (<see cref="IInvoiceExternalOperations" />).
    /// </summary>
    internal class InvoiceExternalOperations : IInvoiceExternalOperations
    {
        /// <summary>
        /// Issue is the only user of the request factory. The storage holds every document state
        /// read and written here. The sender sends stored documents by id, and also looks them up
        /// and records answers before a resend.
        /// </summary>
        private readonly IRequestFactory _requestFactory;
        private readonly IInvoiceStorage _storage;
        private readonly IDocumentSender _sender;

        public InvoiceExternalOperations(IRequestFactory requestFactory, IInvoiceStorage storage,
            IDocumentSender sender)
        {
            _requestFactory = requestFactory;
            _storage = storage;
            _sender = sender;
        }

        /// <inheritdoc />
        public DocumentResponse CreateInvoice(CreateInvoiceRequest request)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));
            // An empty order id is refused because every lookup, duplicate check and stored
            // document below is keyed by order.
            if (request.OrderId == Guid.Empty)
                throw new ArgumentException("The order is not given", nameof(request));
            // A final invoice may come without lines, because PrepareFinal appends the prepayment
            // deduction lines; every other kind needs at least one line.
            if ((request.Lines == null || request.Lines.Count == 0) &&
                request.Kind != InvoiceKind.Final)
                throw new ArgumentException("The invoice has no lines", nameof(request));

            // A final request can end up stored as a sale (PrepareFinalWithoutPrepayment changes
            // its kind), so a repeated external id may match either kind.
            var kinds = request.Kind == InvoiceKind.Final
                ? new[] { DocumentKind.Final, DocumentKind.Sale }
                : new[] { request.Kind.ToDocumentKind() };

            // A non-null result means this external id is already stored for the order, and that
            // document is answered without sending anything. An id stored for another order or
            // kind throws.
            var existing = Existing(request.ExternalId, request.OrderId, kinds);
            if (existing != null)
                return existing;

            // The request is copied into a document before the kind-specific steps, which may
            // still change its buyer, header fields, lines and kind.
            var document = new InvoiceDocument
            {
                Kind = request.Kind,
                ExternalId = request.ExternalId.TrimToNull(),
                OrderNumber = request.OrderNumber.TrimToNull(),
                Date = request.Date.Date,
                PaymentMethod = request.PaymentMethod.TrimToNull(),
                Comment = request.Comment.TrimToNull(),
                Buyer = DocumentMapping.ToBuyer(request.Buyer),
                Lines = DocumentMapping.ToLines(request.Lines)
            };

            // Sale and prepayment invoices are issued as built; final invoices and corrections
            // first read the order's stored documents.
            switch (request.Kind)
            {
                case InvoiceKind.Sale:
                case InvoiceKind.Prepayment:
                    return Issue(request.OrderId, document);
                case InvoiceKind.Final:
                    return CreateFinal(request.OrderId, document);
                case InvoiceKind.Correction:
                    return CreateCorrection(request, document);
                default:
                    throw new ArgumentOutOfRangeException(nameof(request), request.Kind,
                        "Unknown invoice kind");
            }
        }

        private DocumentResponse Issue(Guid orderId, InvoiceDocument document,
            int? correctedId = null, List<int> prepaymentIds = null)
        {
            // The factory runs before the document is stored, so an exception there leaves nothing
            // pending in storage.
            _requestFactory.CreateInvoice(document);
            // The pending record is written before sending, so a failed or interrupted send leaves
            // a document that RetryInvoice can pick up by its id.
            var stored = _storage.AddPendingInvoice(orderId, document, correctedId, prepaymentIds);
            return Respond(_sender.Send(stored.Id));
        }

        private DocumentResponse CreateFinal(Guid orderId, InvoiceDocument document)
        {
            var unfinished = UnfinishedPrepayment(orderId);
            // A final invoice is refused while any prepayment of the order is pending or failed,
            // since deducting it could not be relied on.
            if (unfinished != null)
            {
                PluginContext.Log.DebugWarn($"Order {orderId}: prepayment {unfinished.Id} " +
                                            $"is {unfinished.Status}, the final invoice is refused; " +
                                            "finish the prepayment in the status window");
                return new DocumentResponse { PrepaymentUnfinished = true };
            }

            // PrepareFinal returns the deducted prepayment ids, or null when the order had none.
            var prepaymentIds = PrepareFinal(orderId, document);
            // With no buyer from the request and none taken from the last prepayment, the final
            // invoice is skipped and the call still reports success.
            if (document.Buyer == null)
                return new DocumentResponse { IsSuccess = true, NothingToDo = true };

            return Issue(orderId, document, prepaymentIds: prepaymentIds);
        }

        /// <summary>
        /// Megkeresi a rendelés nyitott előlegszámláit, és levonja őket a végszámlán.
        /// </summary>
        private List<int> PrepareFinal(Guid orderId, InvoiceDocument document)
        {
            var prepayments = _storage.GetOpenPrepayments(orderId);
            if (prepayments.Count == 0)
            {
                PrepareFinalWithoutPrepayment(orderId, document);
                return null;
            }

            // The newest open prepayment fills in the buyer, order number and payment method only
            // where the request left them null.
            var last = prepayments.Last();
            document.Buyer = document.Buyer ?? last.Buyer;
            document.OrderNumber = document.OrderNumber ?? last.OrderNumber;
            document.PaymentMethod = document.PaymentMethod ?? last.PaymentMethod;
            // With exactly one prepayment its number is sent as the related invoice number; with
            // several, none is sent and the numbers are only logged.
            if (prepayments.Count == 1)
                document.RelatedInvoiceNumber = last.InvoiceNumber;
            else
                PluginContext.Log.DebugWarn($"Order {orderId} has {prepayments.Count} prepayments: " +
                                            "elolegSzamlaszam is not sent", prepayments.Select(p => p.InvoiceNumber));

            // Each prepayment adds its deduction lines. For example, sale lines of 10000 gross and
            // one prepayment of 4000 leave a final invoice totalling 6000.
            foreach (var prepayment in prepayments)
                document.Lines.AddRange(PrepaymentDeduction.Lines(prepayment));

            // A zero total is only logged; the final invoice is still issued.
            if (document.Lines.Sum(l => l.GrossAmount) == 0m)
                PluginContext.Log.DebugWarn($"Order {orderId}: nothing was left to pay, " +
                    "the final invoice totals 0");

            return prepayments.Select(p => p.Id).ToList();
        }

        /// <summary>
        /// Amikor nincs előleg: a vásárló nélküli számlát nem lehet kiállítani (a vásárló kötelező),
        /// és ha már levontak egy előleget, akkor nem állítunk ki újabb, nem levonó számlát.
        /// </summary>
        private void PrepareFinalWithoutPrepayment(Guid orderId, InvoiceDocument document)
        {
            // No open prepayment was returned, so an issued prepayment found here is treated as
            // already deducted by another document. The exception stops a second, non-deducting
            // invoice for the order.
            var deducted = _storage.GetByOrder(orderId).FirstOrDefault(d =>
                d.Kind == DocumentKind.Prepayment && d.IsIssued);
            if (deducted != null)
                throw new InvoiceStorageException(
                    $"Prepayment {deducted.Id} is already deducted by document {deducted.FinalInvoiceId}");

            // Without a buyer the kind is left unchanged; CreateFinal then sees the null buyer and
            // returns NothingToDo.
            if (document.Buyer == null)
            {
                PluginContext.Log.DebugInfo(
                    $"Order {orderId} has no prepayment invoice and no buyer: no final invoice");
                return;
            }

            PluginContext.Log.DebugWarn($"Order {orderId} has no prepayment invoice: " +
                                        "the final invoice is issued as a sale");
            // The document is issued as a plain sale, which is why a later duplicate check for a
            // final request also accepts the Sale kind.
            document.Kind = InvoiceKind.Sale;
        }

        /// <summary>
        /// Olyan előleg, amelynek kiállítása nem fejeződött be: függőben van vagy nem sikerült elküldeni.
        /// </summary>
        private StoredInvoice UnfinishedPrepayment(Guid orderId)
        {
            // Returns the first prepayment in storage order that is pending or failed, or null
            // when there is none.
            return _storage.GetByOrder(orderId).FirstOrDefault(d =>
                d.Kind == DocumentKind.Prepayment &&
                (d.Status == DocumentStatus.Pending || d.Status == DocumentStatus.Error));
        }

        private DocumentResponse CreateCorrection(CreateInvoiceRequest request, InvoiceDocument document)
        {
            // FindCorrected returns null only when no id was given and the order has no active
            // invoice; a given id that is missing or belongs to another order throws.
            var corrected = FindCorrected(request);
            if (corrected == null)
            {
                PluginContext.Log.DebugInfo($"Order {request.OrderId} has no active invoice to correct");
                return new DocumentResponse { IsSuccess = true, NothingToDo = true };
            }

            // PrepareCorrection may throw before anything is stored, for instance when the invoice
            // is already corrected to zero.
            PrepareCorrection(document, corrected);
            return Issue(request.OrderId, document, correctedId: corrected.Id);
        }

        /// <summary>
        /// A kérésben adott szám, vagy a rendelés utolsó aktív számlája.
        /// Más rendeléshez tartozó számla hiba.
        /// </summary>
        private StoredInvoice FindCorrected(CreateInvoiceRequest request)
        {
            // Without an explicit id, the order's last active invoice is corrected.
            if (!request.CorrectedInvoiceId.HasValue)
                return _storage.GetLastActiveInvoice(request.OrderId);

            var corrected = _storage.Get(request.CorrectedInvoiceId.Value)
                            ?? throw new InvoiceStorageException(
                                $"Document {request.CorrectedInvoiceId.Value} is not stored");
            // Correcting another order's invoice is refused, so a correction always stays within
            // its own order.
            if (corrected.OrderId != request.OrderId)
                throw new InvoiceStorageException(
                    $"Document {corrected.Id} belongs to order {corrected.OrderId}, not {request.OrderId}");
            return corrected;
        }

        /// <summary>
        /// A helyesbítés az előző számla fejadatait kapja.
        /// Ha nincs befejezetlen helyesbítés, a teljes maradék mennyiséget visszavevő sorcsoport
        /// bruttó összegét a maradékhoz igazítja.
        /// </summary>
        private void PrepareCorrection(InvoiceDocument document, StoredInvoice corrected)
        {
            // Remainder throws when the invoice is not stored; a zero remainder leaves nothing to
            // correct and also throws.
            var remainder = Remainder(corrected.Id);
            if (remainder.IsZero)
                throw new InvoiceStorageException(
                    $"Document {corrected.Id} is already corrected to zero");

            // The buyer always comes from the corrected invoice and replaces any buyer in the
            // request. Order number and payment method are taken from it only when the request
            // left them null.
            document.Buyer = corrected.Buyer;
            document.OrderNumber = document.OrderNumber ?? corrected.OrderNumber;
            document.PaymentMethod = document.PaymentMethod ?? corrected.PaymentMethod;
            document.RelatedInvoiceNumber = corrected.InvoiceNumber;

            // While a pending or failed correction exists, the lines are sent as given and no
            // gross amount is adjusted.
            if (remainder.HasUnfinishedCorrections)
                return;

            // Lines with zero quantity are left out; the rest are grouped by
            // RemainderCalculator.LineKey of code and name plus VAT code, the same key used to
            // find the remainder row.
            foreach (var group in document.Lines.Where(l => l.Quantity != 0m)
                                             .GroupBy(l => (LineKey: RemainderCalculator.LineKey(l.Code, l.Name), l.VatCode)))
            {
                var row = remainder.Lines.FirstOrDefault(r =>
                    RemainderCalculator.LineKey(r.Code, r.Name) == group.Key.LineKey &&
                    r.VatCode == group.Key.VatCode);
                var quantity = group.Sum(l => l.Quantity);
                var gross = group.Sum(l => l.GrossAmount);

                // Adjustment happens only when the group returns exactly the remaining quantity
                // and its gross does not already cancel the remaining gross; every other group is
                // left as sent.
                if (row == null || quantity != -row.Quantity || gross == -row.Gross)
                    continue;

                var line = group.Last();
                // The last line absorbs the difference. Remainder 2 pcs at 1000 gross, lines
                // -1/-500 and -1/-490: gross is -990, so -490 - 1000 + 990 = -500, and the group
                // totals -1000.
                var correctedAmount = line.GrossAmount - row.Gross - gross;
                PluginContext.Log.DebugInfo($"Line '{line.Name}' returns the rest of document " +
                                            $"{corrected.Id}: gross {line.GrossAmount} → {correctedAmount}");
                line.GrossAmount = correctedAmount;
            }
        }

        /// <inheritdoc />
        public DocumentResponse ReverseInvoice(ReverseInvoiceRequest request)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));
            if (request.OrderId == Guid.Empty)
                throw new ArgumentException("The order is not given", nameof(request));

            // Correction is accepted next to Reverse because a reversal of a corrected invoice is
            // issued as a correction by CorrectRemainder.
            var existing = Existing(request.ExternalId, request.OrderId,
                DocumentKind.Reverse, DocumentKind.Correction);
            if (existing != null)
                return existing;

            // When the order has no active invoice, its latest open and undeducted prepayment is
            // reversed instead.
            var invoice = _storage.GetLastActiveInvoice(request.OrderId)
                          ?? PrepaymentToReverse(request.OrderId);
            if (invoice == null)
            {
                PluginContext.Log.DebugInfo($"Order {request.OrderId} has no active invoice: nothing to reverse");
                return new DocumentResponse { IsSuccess = true, NothingToDo = true };
            }

            // An invoice that cannot be reversed as a whole has its remaining part cancelled by a
            // correction.
            if (!invoice.CanBeReversed)
                return CorrectRemainder(invoice, request);

            // An unfinished reversal of this invoice is resent through Retry instead of storing a
            // second one; Retry also runs the reversibility checks.
            var sent = _storage.GetByOrder(invoice.OrderId).LastOrDefault(d =>
                d.Kind == DocumentKind.Reverse && d.RelatedInvoiceId == invoice.Id &&
                (d.Status == DocumentStatus.Pending || d.Status == DocumentStatus.Error));
            if (sent != null)
            {
                PluginContext.Log.DebugInfo(
                    $"Invoice {invoice.Id} already has reversal {sent.Id} ({sent.Status}): sending it again");
                return Retry(sent);
            }

            // The reversal takes the request date and external id, and is stored as pending before
            // it is sent, like an issued invoice.
            var stored = _storage.AddPendingReversal(invoice.Id, request.Date, request.ExternalId);
            return Respond(_sender.Send(stored.Id));
        }

        /// <summary>
        /// A rendelés utolsó nyitott, még le nem vont előlege, ha nincs aktív számla.
        /// </summary>
        private StoredInvoice PrepaymentToReverse(Guid orderId)
        {
            // A prepayment that has a FinalInvoiceId is skipped, because it is already deducted by
            // a final invoice.
            var prepayment = _storage.GetOpenPrepayments(orderId)
                .LastOrDefault(p => !p.FinalInvoiceId.HasValue);
            if (prepayment != null)
                PluginContext.Log.DebugInfo($"Order {orderId} has only prepayment {prepayment.Id} " +
                                            $"({prepayment.InvoiceNumber}): cancelling it");
            return prepayment;
        }

        private InvoiceRemainder Remainder(int invoiceId)
        {
            // Every caller gets a non-null remainder; a document missing from storage throws
            // instead.
            return _storage.GetRemainder(invoiceId)
                   ?? throw new InvoiceStorageException($"Document {invoiceId} is not stored");
        }

        /// <summary>
        /// Amikor nem egészben visszavonható a számla (helyesbítették):
        /// a *fennmaradó* rész helyesbítő számlával kerül vissza.
        /// </summary>
        private DocumentResponse CorrectRemainder(StoredInvoice invoice, ReverseInvoiceRequest request)
        {
            var remainder = Remainder(invoice.Id);
            // A pending or failed correction must be finished first, since the remainder would
            // otherwise be cancelled alongside an outstanding change.
            if (remainder.HasUnfinishedCorrections)
                throw new InvoiceStorageException(
                    $"Invoice {invoice.Id} has a pending or failed correction: " +
                    "finish it in the status window before the full return");
            // An invoice already corrected to zero has nothing left to cancel.
            if (remainder.IsZero)
                return new DocumentResponse { IsSuccess = true, NothingToDo = true };

            // A line whose quantity is fully returned but still carries gross cannot be written as
            // a negative-quantity line, so the whole correction is refused.
            var lost = remainder.Lines.FirstOrDefault(l => l.Quantity == 0m && l.Gross != 0m);
            if (lost != null)
                throw new InvoiceStorageException(
                    $"Invoice {invoice.Id}: line '{lost.Name}' has no quantity left but " +
                    $"{lost.Gross} gross; the rest cannot be corrected automatically");

            PluginContext.Log.DebugInfo($"Invoice {invoice.Id} is corrected, so the rest is cancelled by a correction",
                new { remainder.GrossTotal, CorrectionIds = remainder.CorrectionIds });
            // Each remaining line is negated: 3 pcs at 1500 gross left on the invoice becomes a
            // line of -3 pcs at -1500. Header data comes from the invoice, and date and external
            // id come from the request.
            var document = new InvoiceDocument
            {
                Kind = InvoiceKind.Correction,
                ExternalId = request.ExternalId.TrimToNull(),
                OrderNumber = invoice.OrderNumber,
                Date = request.Date.Date,
                PaymentMethod = invoice.PaymentMethod,
                RelatedInvoiceNumber = invoice.InvoiceNumber,
                Buyer = invoice.Buyer,
                Lines = remainder.Lines
                    .Where(l => l.Quantity != 0m)
                    .Select(l => new InvoiceLine
                    {
                        Name = l.Name,
                        Code = l.Code,
                        Unit = l.Unit,
                        VatCode = l.VatCode,
                        Quantity = -l.Quantity,
                        GrossAmount = -l.Gross
                    })
                    .ToList()
            };
            // The correction is linked to the invoice through correctedId, as in CreateCorrection.
            return Issue(invoice.OrderId, document, correctedId: invoice.Id);
        }

        /// <inheritdoc />
        public DocumentResponse RetryInvoice(RetryInvoiceRequest request)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            // An unknown id throws; documents of any status are accepted, and Retry decides
            // whether anything is sent.
            var stored = _storage.Get(request.Id)
                         ?? throw new InvoiceStorageException($"Document {request.Id} is not stored");
            return Retry(stored);
        }

        /// <summary>
        /// A függő vagy hibás dokumentumot újraküldi; a többit változatlanul adja vissza.
        /// </summary>
        private DocumentResponse Retry(StoredInvoice document)
        {
            // Only pending or failed documents are resent. Any other status is answered as already
            // existing, with no send.
            if (document.Status == DocumentStatus.Pending || document.Status == DocumentStatus.Error)
            {
                // Once the document's retry attempts are used up (InvoiceStorage.MaxAttempts), it
                // throws instead of sending.
                if (!document.CanRetry)
                    throw new InvoiceStorageException(
                        $"Document {document.Id} has used all {InvoiceStorage.MaxAttempts} attempts");
                // The check may throw when related documents have changed since the document was
                // stored. FindBeforeResend may answer without sending; null from it means a real
                // resend.
                CheckStillSendable(document);
                return FindBeforeResend(document) ?? Respond(_sender.Send(document.Id));
            }

            return Respond(document, alreadyExisted: true);
        }

        private void CheckStillSendable(StoredInvoice document)
        {
            // Final invoices, corrections and reversals are checked against their related
            // documents; all other kinds are resent without checks.
            switch (document.Kind)
            {
                case DocumentKind.Final:
                    CheckPrepaymentsStillLinked(document);
                    return;
                case DocumentKind.Correction:
                    CheckCorrectedStillIssued(document);
                    return;
                case DocumentKind.Reverse:
                    CheckStillReversible(document);
                    return;
                // Pro forma deletion documents are never resent here; they throw instead.
                case DocumentKind.ProFormaDelete:
                    throw new NotSupportedException(
                        "Pro forma deletion is not used: a prepayment is cancelled by a reversal");
                default:
                    return;
            }
        }

        /// <summary>
        /// Ha az előző küldés kimenetele ismeretlen, újraküldés előtt lekérdezi,
        /// hogy a számla elkészült-e már.
        /// </summary>
        private DocumentResponse FindBeforeResend(StoredInvoice document)
        {
            // No query is made when the last outcome is known. Reversals are never looked up; they
            // are always resent.
            if (!HasUnknownOutcome(document) || document.Kind == DocumentKind.Reverse)
                return null;

            // The lookup is not by order number. Found records the answer on the stored document
            // and reports FoundByQuery. Failed answers with the stored document plus the lookup's
            // error and sends nothing. Any other result falls through to a normal send.
            var lookup = _sender.Find(document, byOrderNumber: false);
            switch (lookup.Result)
            {
                case LookupResult.Found:
                    return Respond(new SendResult
                        { Document = _sender.Record(document.Id, lookup.Answer), FoundByQuery = true });
                case LookupResult.Failed:
                    return WithError(Respond(document), lookup.Answer);
                default:
                    return null;
            }
        }

        private static bool HasUnknownOutcome(StoredInvoice document)
        {
            // The && binds before the ||. After at least one attempt, a pending document, or a
            // failed one with no error code, counts as unknown. A failure with an error code was
            // answered, so it counts as known.
            return document.Attempts > 0 && (document.Status == DocumentStatus.Pending ||
                                             document.Status == DocumentStatus.Error && document.ErrorCode == null);
        }

        /// <summary>
        /// A levonó végszámla csak akkor küldhető újra, ha a levont előlegek még hozzá tartoznak,
        /// és ki vannak állítva.
        /// </summary>
        private void CheckPrepaymentsStillLinked(StoredInvoice final)
        {
            var documents = _storage.GetByOrder(final.OrderId);
            // Deduction lines are the lines with negative quantity, and their code holds the
            // prepayment's invoice number. Empty codes are dropped, and each number is checked
            // once.
            foreach (var number in final.Lines.Where(l => l.Quantity < 0m)
                                              .Select(l => l.Code.TrimToNull()).Where(c => c != null).Distinct())
            {
                var prepayment = documents.FirstOrDefault(d =>
                    d.Kind == DocumentKind.Prepayment && d.InvoiceNumber == number);
                // A number with no matching stored prepayment is not checked.
                if (prepayment == null)
                    continue;

                // The prepayment must still point to this final invoice and still be issued;
                // otherwise resending would deduct it twice or deduct an unissued prepayment.
                if (prepayment.FinalInvoiceId != final.Id)
                    throw new InvoiceStorageException(
                        $"Prepayment {prepayment.Id} ({number}) is now deducted by document " +
                        $"{prepayment.FinalInvoiceId}: final invoice {final.Id} is not sent again");
                if (!prepayment.IsIssued)
                    throw new InvoiceStorageException(
                        $"Prepayment {prepayment.Id} ({number}) is {prepayment.Status}: " +
                        $"final invoice {final.Id} is not sent again");
            }
        }

        /// <summary>
        /// Helyesbítést nem lehet újraküldeni, ha a helyesbített számla már nincs kiállítva.
        /// </summary>
        private void CheckCorrectedStillIssued(StoredInvoice correction)
        {
            // Related throws when the correction has no stored related invoice.
            var corrected = Related(correction);
            if (!corrected.IsIssued)
                throw new InvoiceStorageException(
                    $"Corrected document {corrected.Id} is {corrected.Status}: " +
                    $"correction {correction.Id} is not sent again");
        }

        /// <summary>
        /// Sztornó csak akkor küldhető újra, ha nincs másik aktív sztornó, és a számla még visszavonható.
        /// </summary>
        private void CheckStillReversible(StoredInvoice reversal)
        {
            var invoice = Related(reversal);
            // Any other active reversal of the same invoice blocks this one, so the invoice is not
            // reversed twice.
            var newer = _storage.GetByOrder(invoice.OrderId).FirstOrDefault(d =>
                d.Kind == DocumentKind.Reverse && d.RelatedInvoiceId == invoice.Id && d.Id != reversal.Id && d.IsActive);
            if (newer != null)
                throw new InvoiceStorageException(
                    $"Invoice {invoice.Id} already has reversal {newer.Id} ({newer.Status}): " +
                    $"reversal {reversal.Id} is not sent again");
            // An invoice that is no longer reversible throws here; a new ReverseInvoice call
            // corrects its remainder instead.
            if (!invoice.CanBeReversed)
                throw new InvoiceStorageException(
                    $"{invoice.Kind} {invoice.Id} can no longer be reversed (it is {invoice.Status}); " +
                    "ReverseInvoice corrects the rest");
        }

        private StoredInvoice Related(StoredInvoice document)
        {
            // Returns the stored related document, or throws when the id is unset or not stored.
            if (document.RelatedInvoiceId.HasValue && _storage.Get(document.RelatedInvoiceId.Value) is StoredInvoice related)
                return related;
            throw new InvoiceStorageException($"Document {document.Id} has no related document");
        }

        /// <summary>
        /// Ahol a külső rendszer adott száma miatt nem kerülhet ugyanaz kétszer ugyanabba a rendelésbe.
        /// </summary>
        private DocumentResponse Existing(string externalId, Guid orderId, params DocumentKind[] kinds)
        {
            // When TrimToNull yields null, no duplicate check is made and a new document may be
            // issued.
            var id = externalId.TrimToNull();
            if (id == null)
                return null;

            var document = _storage.GetByExternalId(id);
            if (document == null)
                return null;

            // A stored id from another order, or of a kind not listed, is a conflict and throws
            // rather than being answered as a duplicate.
            if (document.OrderId != orderId || !kinds.Contains(document.Kind))
                throw new InvoiceStorageException(
                    $"External id {id} belongs to {document.Kind} {document.Id} of order {document.OrderId}");

            PluginContext.Log.DebugInfo(
                $"External id {id} is already stored: document {document.Id} is not sent again");
            return Respond(document, alreadyExisted: true);
        }

        private DocumentResponse Respond(SendResult result)
        {
            // Builds the response from the sent document, then adds whether it was found by a
            // lookup instead of a send.
            var response = Respond(result.Document);
            response.FoundByQuery = result.FoundByQuery;
            return response;
        }

        /// <summary>
        /// Sikertelen kiállítás esetén is visszatérésként jön válasz,
        /// hogy a hívó az ok szerint tudja ismételni.
        /// </summary>
        private DocumentResponse Respond(StoredInvoice document, bool alreadyExisted = false)
        {
            // Issued, Sent and Synced all count as success. The error fields are copied whatever
            // the status, so a failed send still returns a response the caller can act on.
            var response = new DocumentResponse
            {
                IsSuccess = document.IsIssued || document.Status == DocumentStatus.Sent ||
                            document.Status == DocumentStatus.Synced,
                AlreadyExisted = alreadyExisted,
                Document = DocumentMapping.ToSummary(document),
                InvoiceNumber = document.InvoiceNumber,
                ErrorCode = document.ErrorCode,
                ErrorMessage = document.ErrorMessage,
                ErrorKind = document.ErrorKind
            };
            // When storage marks the document as a duplicate, the response also carries a summary
            // of the document it duplicates.
            if (document.DuplicateOfId is int original)
            {
                response.IsDuplicate = true;
                response.Original = DocumentMapping.ToSummary(_storage.Get(original));
            }
            return response;
        }

        /// <summary>
        /// Overwrites the three error fields of the given response with those of the lookup answer
        /// and returns the same object.
        /// </summary>
        private static DocumentResponse WithError(DocumentResponse response, DocumentAnswer error)
        {
            response.ErrorCode = error.ErrorCode;
            response.ErrorMessage = error.ErrorMessage;
            response.ErrorKind = error.ErrorKind;
            return response;
        }
    }
}
