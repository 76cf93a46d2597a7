/*
 * Exercises the invoice journal through IInvoiceStorage on a database all tests share, so each
 * test makes fresh orders and, where it counts across orders, keeps only its own. The
 * StorageJournal helpers build documents and move them to issued or failed states. The storage
 * keeps the links between them: which final invoice deducts which prepayment, which reversal
 * cancels and which correction corrects an invoice, and which document a repeated number belongs
 * to. The last test reads the same data through IInvoiceJournalOperations.
 */
namespace Resto.Front.Api.SzamlazzInvocePlugin.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Data.Entity.Migrations;
    using System.IO;
    using System.Linq;

    using Microsoft.Extensions.DependencyInjection;

    using Resto.Front.Api.SzamlazzInvocePlugin.DAL;
    using Resto.Front.Api.SzamlazzInvocePlugin.DAL.Entities;
    using Resto.Front.Api.SzamlazzInvocePlugin.DAL.Storage;
    using Resto.Front.Api.SzamlazzInvocePlugin.DAL.Storage.Model;
    using Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations;
    using Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations.DTO;
    using Resto.Front.Api.SzamlazzInvocePlugin.Migrations;
    using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz;
    using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.Model;

    using Xunit;

    using static StorageJournal;

    /// <summary>
    /// The invoice journal on the database that stands in for the .sdf file: its creation, the
    /// life of a document, the links between the documents of an order, the reads and the
    /// clean-up.
    /// </summary>
    public class StorageTests
    {
        [Fact]
        public void Database_of_the_data_folder_is_created_and_migrated_to_InitialCreate()
        {
            const string name = "Resto.Front.Api.SzamlazzInvocePlugin";
            var folder = TestFront.Front.Integration.GetDataStorageDirectoryPath();
            using (var context = new PluginDbContext())
            {
                // The database file lies in a folder named after the plugin inside the data
                // folder, and carries the same name with the .sdf extension.
                Assert.Equal(Path.Combine(folder, name, name + ".sdf"), context.Database.Connection.DataSource);
                Assert.True(context.Database.Exists());
                // The model hash the migration stored is the model of the entities.
                Assert.True(context.Database.CompatibleWithModel(throwIfNoMetadata: true));
            }

            // InitialCreate must be the only migration applied, with none pending.
            var migrator = new DbMigrator(new Configuration());
            Assert.Equal(new[] { "202609171144072_InitialCreate" }, migrator.GetDatabaseMigrations());
            Assert.Empty(migrator.GetPendingMigrations());
            // Throws AutomaticMigrationsDisabledException when the entities differ from InitialCreate's Target.
            migrator.Update();
        }

        [Fact]
        public void Attempts_are_counted_and_refused_after_MaxAttempts()
        {
            // The fixed clock makes every stored time exact: CreatedAt on Add, LastAttemptAt on
            // each BeginAttempt one minute later, and AnsweredAt three seconds after that.
            var clock = new FixedClock { UtcNow = new DateTime(2031, 3, 4, 5, 6, 7) };
            var storage = Storage(clock);
            var stored = storage.Add(Guid.NewGuid(), InvoiceKind.Sale);
            Assert.Equal((DocumentStatus.Pending, 0, clock.UtcNow), (stored.Status, stored.Attempts, stored.CreatedAt));

            for (var attempt = 1; attempt <= InvoiceStorage.MaxAttempts; attempt++)
            {
                clock.UtcNow = clock.UtcNow.AddMinutes(1);
                var begun = storage.BeginAttempt(stored.Id);
                // The answer of the previous attempt is cleared: the document is pending again.
                Assert.Equal((DocumentStatus.Pending, attempt, clock.UtcNow, (int?)null, (string)null),
                    (begun.Status, begun.Attempts, begun.LastAttemptAt.Value, begun.ErrorCode, begun.ErrorMessage));

                clock.UtcNow = clock.UtcNow.AddSeconds(3);
                // The 1500-character error message is stored cut to 1000 characters, and the code
                // and kind come from the answer.
                storage.RecordAnswer(stored.Id, new DocumentAnswer { ErrorCode = 3, ErrorMessage = new string('x', 1500), ErrorKind = AgentErrorKind.Transient });
                var failed = storage.Get(stored.Id);
                Assert.Equal((DocumentStatus.Error, 3, AgentErrorKind.Transient, 1000, clock.UtcNow),
                    (failed.Status, failed.ErrorCode.Value, failed.ErrorKind, failed.ErrorMessage.Length, failed.AnsweredAt.Value));
            }

            // After MaxAttempts failed attempts CanRetry is false, and the refused BeginAttempt
            // leaves both the Error status and the attempt count unchanged.
            Assert.False(storage.Get(stored.Id).CanRetry);
            Assert.Throws<InvoiceStorageException>(() => storage.BeginAttempt(stored.Id));
            var refused = storage.Get(stored.Id);
            Assert.Equal((DocumentStatus.Error, InvoiceStorage.MaxAttempts), (refused.Status, refused.Attempts));
        }

        [Fact]
        public void An_answer_needs_an_attempt_and_a_success_is_final()
        {
            var storage = Storage();
            var id = storage.Add(Guid.NewGuid(), InvoiceKind.Sale).Id;
            var number = NewNumber();
            // An answer with no attempt begun is refused and changes nothing.
            Assert.Throws<InvoiceStorageException>(() => storage.RecordAnswer(id, new DocumentAnswer { IsSuccess = true, InvoiceNumber = number }));
            Assert.Equal((DocumentStatus.Pending, (string)null), (storage.Get(id).Status, storage.Get(id).InvoiceNumber));

            storage.BeginAttempt(id);
            // The number is stored trimmed, together with the document id the answer carries.
            storage.RecordAnswer(id, new DocumentAnswer { IsSuccess = true, InvoiceNumber = " " + number + " ", DocumentId = 42, Outstanding = 0 });
            // An answer repeated after a network failure does not overwrite the first.
            storage.RecordAnswer(id, new DocumentAnswer { ErrorCode = 7, ErrorMessage = "Időtúllépés", ErrorKind = AgentErrorKind.Transient });

            var issued = storage.Get(id);
            Assert.Equal((DocumentStatus.Success, number, 42L, (int?)null), (issued.Status, issued.InvoiceNumber, issued.DocumentId.Value, issued.ErrorCode));
            // A successful document takes no more attempts, and the count stays at the single one
            // made.
            Assert.Throws<InvoiceStorageException>(() => storage.BeginAttempt(id));
            Assert.Equal(1, storage.Get(id).Attempts);
        }

        [Fact]
        public void A_number_already_stored_marks_a_duplicate_of_its_first_holder()
        {
            var storage = Storage();
            var order = Guid.NewGuid();
            var prepayment = storage.Issue(storage.Add(order, InvoiceKind.Prepayment).Id);
            var first = storage.Add(order, InvoiceKind.Final, prepayments: new[] { prepayment.Id });
            storage.Fail(first.Id);
            // The failed final invoice no longer holds the prepayment, so a new one deducts it.
            var second = storage.Add(order, InvoiceKind.Final, prepayments: new[] { prepayment.Id });
            var number = storage.Issue(first.Id).InvoiceNumber;

            // The second final invoice is issued with the number the first already holds, so it
            // becomes a duplicate of the first.
            var duplicate = storage.Issue(second.Id, number);

            Assert.Equal((DocumentStatus.Duplicate, first.Id), (duplicate.Status, duplicate.DuplicateOfId));
            Assert.Equal(DocumentStatus.Success, storage.Get(first.Id).Status);
            // The prepayment the duplicate deducted counts as deducted by the first holder.
            Assert.Equal(first.Id, storage.Get(prepayment.Id).FinalInvoiceId);
            Assert.Throws<InvoiceStorageException>(() => storage.BeginAttempt(second.Id));

            // A duplicate reversal does not cancel its invoice.
            var sale = storage.Issue(storage.Add(order, InvoiceKind.Sale).Id);
            var reversal = storage.Issue(storage.AddPendingReversal(sale.Id, Day).Id, number);
            Assert.Equal((DocumentStatus.Duplicate, DocumentStatus.Success), (reversal.Status, storage.Get(sale.Id).Status));
        }

        [Fact]
        public void A_correction_needs_an_issued_original_and_marks_it_corrected()
        {
            var storage = Storage();
            var order = Guid.NewGuid();
            var sale = storage.Add(order, InvoiceKind.Sale, lines: new[] { Line("Pizza", 2, 2540) });
            // A correction needs a related invoice: without one the arguments are refused, and
            // while the sale is still pending the storage refuses it.
            Assert.Throws<ArgumentException>(() => storage.Add(order, InvoiceKind.Correction));
            Assert.Throws<InvoiceStorageException>(() => storage.Add(order, InvoiceKind.Correction, related: sale.Id));
            var number = storage.Issue(sale.Id).InvoiceNumber;
            var wrong = Document(InvoiceKind.Correction);
            wrong.RelatedInvoiceNumber = NewNumber();
            // A correction whose document names a number other than the related invoice's is
            // refused.
            Assert.Throws<InvoiceStorageException>(() => storage.AddPendingInvoice(order, wrong, sale.Id));

            var document = Document(InvoiceKind.Correction, lines: Line("Pizza", -1, -1270));
            var correction = storage.AddPendingInvoice(order, document, sale.Id);
            // The corrected number is stored and sent, though the caller gave none.
            Assert.Equal((sale.Id, number, number), (correction.RelatedInvoiceId.Value, correction.RelatedInvoiceNumber, document.RelatedInvoiceNumber));
            // Storing the correction leaves the original unchanged; only issuing it marks the
            // original Corrected.
            Assert.Equal(DocumentStatus.Success, storage.Get(sale.Id).Status);

            storage.Issue(correction.Id);
            var corrected = storage.Get(sale.Id);
            Assert.Equal((DocumentStatus.Corrected, true), (corrected.Status, corrected.IsCorrected));
            // A corrected invoice can be corrected again.
            Assert.Equal(sale.Id, storage.Add(order, InvoiceKind.Correction, related: sale.Id).RelatedInvoiceId);
        }

        [Fact]
        public void A_reversal_cancels_its_invoice_and_only_one_may_be_active()
        {
            var storage = Storage();
            var order = Guid.NewGuid();
            var sale = storage.Issue(storage.Add(order, InvoiceKind.Sale, lines: new[] { Line("Pizza", 2, 2540), Line("Cola", 1, 500, "5") }).Id);
            var date = Day.AddDays(1).AddHours(14);

            var reversal = storage.AddPendingReversal(sale.Id, date);
            // The reversal copies the sale's order, order number and buyer, keeps only the day of
            // the given date and names the sale's number. Its gross total is the sale's negated:
            // 2540 + 500 = 3040 becomes -3040. It has no lines of its own.
            Assert.Equal((DocumentKind.Reverse, order, sale.OrderNumber, date.Date, sale.InvoiceNumber, -3040m, sale.Buyer.Name),
                (reversal.Kind, reversal.OrderId, reversal.OrderNumber, reversal.Date, reversal.RelatedInvoiceNumber, reversal.GrossTotal, reversal.Buyer.Name));
            Assert.Empty(reversal.Lines);
            // The pending reversal is active; a failed one no longer is.
            Assert.Throws<InvoiceStorageException>(() => storage.AddPendingReversal(sale.Id, date));
            storage.Fail(reversal.Id);
            var second = storage.AddPendingReversal(sale.Id, date);
            Assert.Equal(DocumentStatus.Success, storage.Get(sale.Id).Status);

            storage.Issue(second.Id);
            var cancelled = storage.Get(sale.Id);
            Assert.Equal((DocumentStatus.Cancelled, second.Id), (cancelled.Status, cancelled.CancelledById.Value));
            // A cancelled invoice accepts no further reversal.
            Assert.Throws<InvoiceStorageException>(() => storage.AddPendingReversal(sale.Id, date));

            // A corrected invoice is not reversed whole (ReverseInvoice corrects the rest).
            var other = storage.Issue(storage.Add(order, InvoiceKind.Sale).Id);
            storage.Issue(storage.Add(order, InvoiceKind.Correction, related: other.Id).Id);
            Assert.Throws<InvoiceStorageException>(() => storage.AddPendingReversal(other.Id, date));
        }

        [Fact]
        public void A_final_invoice_deducts_the_issued_prepayments_of_its_order_once()
        {
            var storage = Storage();
            var order = Guid.NewGuid();
            var issued = storage.Issue(storage.Add(order, InvoiceKind.Prepayment).Id);
            var pending = storage.Add(order, InvoiceKind.Prepayment);
            var foreign = storage.Issue(storage.Add(Guid.NewGuid(), InvoiceKind.Prepayment).Id);
            var sale = storage.Issue(storage.Add(order, InvoiceKind.Sale).Id);

            // Prepayments may only be given to a final invoice; with a sale the arguments are
            // refused.
            Assert.Throws<ArgumentException>(() => storage.Add(order, InvoiceKind.Sale, prepayments: new[] { issued.Id }));
            // A final invoice is refused whole if any listed document is a pending prepayment,
            // another order's prepayment or no prepayment at all, even beside a valid one.
            foreach (var refused in new[] { pending.Id, foreign.Id, sale.Id })
                Assert.Throws<InvoiceStorageException>(() => storage.Add(order, InvoiceKind.Final, prepayments: new[] { issued.Id, refused }));
            // A refused final invoice is not stored and deducts nothing.
            Assert.Null(storage.Get(issued.Id).FinalInvoiceId);
            Assert.DoesNotContain(storage.GetByOrder(order), d => d.Kind == DocumentKind.Final);

            var final = storage.Add(order, InvoiceKind.Final, prepayments: new[] { issued.Id });
            Assert.Equal(final.Id, storage.Get(issued.Id).FinalInvoiceId);
            // The prepayment stays taken while the final invoice is pending and after it is
            // issued, so a second final invoice for it is refused both times.
            Assert.Throws<InvoiceStorageException>(() => storage.Add(order, InvoiceKind.Final, prepayments: new[] { issued.Id }));
            storage.Issue(final.Id);
            Assert.Throws<InvoiceStorageException>(() => storage.Add(order, InvoiceKind.Final, prepayments: new[] { issued.Id }));
            Assert.Single(storage.GetByOrder(order), d => d.Kind == DocumentKind.Final);
        }

        [Fact]
        public void An_external_id_is_chosen_when_missing_and_never_stored_twice()
        {
            var storage = Storage();
            var order = Guid.NewGuid();
            var document = Document(InvoiceKind.Sale);
            var sale = storage.Issue(storage.AddPendingInvoice(order, document).Id);
            // The chosen id is 32 lower-case hex digits and is also written back into the document
            // passed in.
            Assert.Matches("^[0-9a-f]{32}$", sale.ExternalId);
            Assert.Equal(sale.ExternalId, document.ExternalId);

            // Whatever the kind or the order, a stored external id is refused.
            var again = Document(InvoiceKind.Prepayment);
            // The padded copy is trimmed before the comparison, so it clashes with the stored id
            // even for another order and kind, and for a reversal.
            again.ExternalId = " " + sale.ExternalId + " ";
            Assert.Throws<InvoiceStorageException>(() => storage.AddPendingInvoice(Guid.NewGuid(), again));
            Assert.Throws<InvoiceStorageException>(() => storage.AddPendingReversal(sale.Id, Day, sale.ExternalId));
            // GetByExternalId still finds the sale, and the order holds only it, so the refused
            // documents left nothing behind.
            Assert.Equal(sale.Id, storage.GetByExternalId(sale.ExternalId).Id);
            Assert.Single(storage.GetByOrder(order));
        }

        [Fact]
        public void Remainder_of_an_invoice_adds_its_issued_corrections()
        {
            var storage = Storage();
            var order = Guid.NewGuid();
            var sale = storage.Issue(storage.Add(order, InvoiceKind.Sale, lines: new[] { Line("Pizza", 5, 5000, code: "P1"), Line("Cola", 2, 1000, "5") }).Id);
            var issued = storage.Issue(storage.Add(order, InvoiceKind.Correction, related: sale.Id, lines: Line("Pizza", -2, -2000, code: "P1")).Id);
            storage.Add(order, InvoiceKind.Correction, related: sale.Id, lines: Line("Cola", -2, -1000, "5"));

            // The remainder subtracts only issued corrections. Pizza 5 and 5000, less the issued
            // -2 and -2000, leaves 3 and 3000. The pending Cola correction is ignored, so Cola
            // stays 2 and 1000, and the total is 3000 + 1000 = 4000. The pending correction shows
            // as HasUnfinishedCorrections, and only the issued one is in CorrectionIds.
            var remainder = storage.GetRemainder(sale.Id);

            Assert.Equal(new[] { ("Pizza", 3m, 3000m), ("Cola", 2m, 1000m) }, remainder.Lines.Select(l => (l.Name, l.Quantity, l.Gross)));
            Assert.Equal((sale.InvoiceNumber, 4000m, true, false), (remainder.InvoiceNumber, remainder.GrossTotal, remainder.HasUnfinishedCorrections, remainder.IsZero));
            Assert.Equal(new[] { issued.Id }, remainder.CorrectionIds);
            // An id that holds no document gives null.
            Assert.Null(storage.GetRemainder(int.MaxValue));
        }

        [Fact]
        public void Open_prepayments_are_the_issued_ones_no_active_final_invoice_deducts()
        {
            var storage = Storage();
            var order = Guid.NewGuid();
            var open = storage.Issue(storage.Add(order, InvoiceKind.Prepayment).Id);
            var deducted = storage.Issue(storage.Add(order, InvoiceKind.Prepayment).Id);
            storage.Add(order, InvoiceKind.Prepayment);
            // The failed final invoice releases both prepayments and the pending one takes
            // deducted again. The third prepayment was never issued, so only open is left.
            storage.Fail(storage.Add(order, InvoiceKind.Final, prepayments: new[] { open.Id, deducted.Id }).Id);
            storage.Add(order, InvoiceKind.Final, prepayments: new[] { deducted.Id });

            Assert.Equal(new[] { open.Id }, storage.GetOpenPrepayments(order).Select(p => p.Id));
            Assert.Empty(storage.GetOpenPrepayments(Guid.NewGuid()));
        }

        [Fact]
        public void Last_active_invoice_is_the_newest_issued_one_with_something_left()
        {
            var storage = Storage();
            var order = Guid.NewGuid();
            // A final invoice corrected in part still has something left.
            var final = storage.Issue(storage.Add(order, InvoiceKind.Final, lines: new[] { Line("Pizza", 2, 2540) }).Id);
            storage.Issue(storage.Add(order, InvoiceKind.Correction, related: final.Id, lines: Line("Pizza", -1, -1270)).Id);
            // Though newer, none of the other documents is chosen: a corrected sale, a reversed
            // sale, a failed and a pending sale, and a prepayment.
            var zero = storage.Issue(storage.Add(order, InvoiceKind.Sale).Id);
            storage.Issue(storage.Add(order, InvoiceKind.Correction, related: zero.Id, lines: Line("Pizza", -1, -1270)).Id);
            var reversed = storage.Issue(storage.Add(order, InvoiceKind.Sale).Id);
            storage.Issue(storage.AddPendingReversal(reversed.Id, Day).Id);
            storage.Fail(storage.Add(order, InvoiceKind.Sale).Id);
            storage.Add(order, InvoiceKind.Sale);
            storage.Issue(storage.Add(order, InvoiceKind.Prepayment).Id);

            Assert.Equal(final.Id, storage.GetLastActiveInvoice(order)?.Id);
            Assert.Null(storage.GetLastActiveInvoice(Guid.NewGuid()));
        }

        [Fact]
        public void Find_gives_the_documents_of_whole_days_newest_first_filtered_by_a_text()
        {
            var storage = Storage();
            // The query runs from 09:00 of the day to 08:00 of the next, yet whole days count. The
            // documents of the day and of the next day, the one at 18:30 included, are found;
            // those of the day before and the day after are not.
            var day = new DateTime(1995, 3, 10);
            const string buyer = "Árvíztűrő Tükörfúrógép Kft.";
            var order = Guid.NewGuid();
            var before = storage.AddPendingInvoice(order, Document(InvoiceKind.Sale, day.AddDays(-1), buyer));
            var first = storage.AddPendingInvoice(order, Document(InvoiceKind.Sale, day, buyer));
            var late = storage.AddPendingInvoice(order, Document(InvoiceKind.Sale, day.AddDays(1).AddHours(18.5), buyer));
            var other = storage.Issue(storage.Add(order, InvoiceKind.Sale, day.AddDays(1)).Id);
            var after = storage.AddPendingInvoice(order, Document(InvoiceKind.Sale, day.AddDays(2), buyer));
            var mine = new HashSet<int> { before.Id, first.Id, late.Id, other.Id, after.Id };

            // Only this test's documents are kept from the result, in the result's order, since
            // other tests store documents in the same database.
            List<int> Found(string search) => storage.Find(day.AddHours(9), day.AddDays(1).AddHours(8), search)
                .Select(d => d.Id).Where(mine.Contains).ToList();

            Assert.Equal(new[] { other.Id, late.Id, first.Id }, Found(null));
            // The search ignores case and matches accented letters: the lower-case word finds the
            // buyer written with capitals, and the issued sale without that word drops out.
            Assert.Equal(new[] { late.Id, first.Id }, Found("tükörfúrógép"));
            Assert.Equal(buyer, storage.Get(late.Id).Buyer.Name);
            // Part of the invoice number, from its fourth character on, and the external id each
            // find only their own document.
            Assert.Equal(new[] { other.Id }, Found(other.InvoiceNumber.Substring(3)));
            Assert.Equal(new[] { late.Id }, Found(late.ExternalId));
        }

        [Fact]
        public void DeleteFinishedBefore_removes_only_whole_finished_old_orders_with_their_lines()
        {
            var storage = Storage();
            var cutoff = new DateTime(1990, 1, 10, 15, 0, 0);
            var old = new DateTime(1990, 1, 5);
            // Order makes a new order and runs each given action on it; Issued adds and issues a
            // sale dated as given.
            Guid Order(params Action<IInvoiceStorage, Guid>[] documents)
            {
                var id = Guid.NewGuid();
                foreach (var add in documents)
                    add(storage, id);
                return id;
            }
            Action<IInvoiceStorage, Guid> Issued(DateTime date) => (s, o) => s.Issue(s.Add(o, InvoiceKind.Sale, date).Id);

            var removed = Order((s, o) =>
            {
                var sale = s.Issue(s.Add(o, InvoiceKind.Sale, old, lines: new[] { Line("Pizza", 2, 2540), Line("Cola", 1, 500, "5") }).Id);
                s.Issue(s.Add(o, InvoiceKind.Correction, old, related: sale.Id, lines: Line("Cola", -1, -500, "5")).Id);
            });
            var open = Order(Issued(old));
            var linked = Order(Issued(old));
            // A document of another, recent order got the number of the linked order's invoice.
            Order((s, o) => s.Issue(s.Add(o, InvoiceKind.Sale, cutoff).Id, s.GetByOrder(linked)[0].InvoiceNumber));
            // A failed document makes the order unfinished, so its issued sale stays too.
            var unfinished = Order(Issued(old), (s, o) => s.Fail(s.Add(o, InvoiceKind.Sale, old).Id));
            // This order is kept with both documents, though its newer sale is dated midnight of
            // the cutoff's day, before the 15:00 cutoff.
            var recent = Order(Issued(old), Issued(cutoff.Date));
            var silent = Order(Issued(old));
            var removedIds = storage.GetByOrder(removed).Select(d => d.Id).ToList();

            // The callback is asked about candidate orders: true keeps the open one, and the
            // exception for silent leaves that order unchecked and kept instead of stopping the
            // clean-up.
            var result = storage.DeleteFinishedBefore(cutoff, id =>
                id == silent ? throw new InvalidOperationException("The front does not answer") : id == open);

            Assert.Empty(storage.GetByOrder(removed));
            // The lines are counted on a new context, so the three lines of the removed sale and
            // correction are checked against the table itself.
            using (var context = new PluginDbContext())
                Assert.Equal(0, context.InvoiceLines.Count(l => removedIds.Contains(l.InvoiceId)));
            foreach (var (kept, documents) in new[] { (open, 1), (linked, 1), (unfinished, 2), (recent, 2), (silent, 1) })
                Assert.Equal(documents, storage.GetByOrder(kept).Count);
            // Other tests' orders may be as old, so the counts are at least these.
            Assert.True(result.Orders >= 1 && result.Documents >= 2 && result.Lines >= 3, "removed");
            Assert.True(result.OpenOrders >= 1 && result.LinkedOrders >= 1 && result.UncheckedOrders >= 1 && result.KeptOrders >= 2, "kept");
        }

        [Fact]
        public void Journal_operations_give_a_period_and_a_document_with_its_order()
        {
            using (var services = Services())
            {
                var storage = services.GetRequiredService<IInvoiceStorage>();
                var journal = services.GetRequiredService<IInvoiceJournalOperations>();
                var day = new DateTime(1996, 5, 5);
                var order = Guid.NewGuid();
                var sale = storage.Issue(storage.Add(order, InvoiceKind.Sale, day, lines: new[] { Line("Pizza", 2, 2540, code: "P1"), Line("Cola", 1, 500, "5") }).Id);
                var reversal = storage.AddPendingReversal(sale.Id, day.AddDays(1));

                // The period covers the sale's day and the next, and the order number narrows it
                // to this order; the pending reversal comes first.
                var found = journal.GetInvoices(new GetInvoicesRequest { From = day, To = day.AddDays(1), Search = sale.OrderNumber }).Documents;
                Assert.Equal(new[] { (reversal.Id, DocumentStatus.Pending), (sale.Id, DocumentStatus.Success) }, found.Select(d => (d.Id, d.Status)));

                var details = journal.GetInvoice(new GetInvoiceRequest { Id = sale.Id }).Document;
                Assert.Equal((sale.InvoiceNumber, "Kovács János", 3040m), (details.InvoiceNumber, details.Buyer.Name, details.GrossTotal));
                // Net and VAT are split from gross by the rate. 2540 at 27% gives 2540 / 1.27 =
                // 2000 and 540; 500 at 5% gives 500 / 1.05 = 476.19 and 23.81. Cola was added
                // without a code, so its code comes back null.
                Assert.Equal(new[] { ("Pizza", "P1", 2m, 2000m, 540m), ("Cola", null, 1m, 476.19m, 23.81m) },
                    details.Lines.Select(l => (l.Name, l.Code, l.Quantity, l.Net, l.Vat)));
                // OrderDocuments lists every document of the sale's order, the sale before its
                // reversal.
                Assert.Equal(new[] { sale.Id, reversal.Id }, details.OrderDocuments.Select(d => d.Id));
                // An unknown id gives a null document rather than an error.
                Assert.Null(journal.GetInvoice(new GetInvoiceRequest { Id = -1 }).Document);
            }
        }
    }
}
