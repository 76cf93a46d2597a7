/*
 * Checks the cashier texts that CashierMessages and StatusMessages build by comparing them with
 * the resource texts, so the tests follow whatever language the resources are in. Lines turns the
 * expected resource names into those texts. Retried is given a DocumentResponse whose flags are
 * set by the words found in each answer string.
 */
namespace Resto.Front.Api.SzamlazzInvocePlugin.Tests
{
    using System;
    using System.Linq;

    using Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations.DTO;
    using Resto.Front.Api.SzamlazzInvocePlugin.Resources;
    using Resto.Front.Api.SzamlazzInvocePlugin.Services.Invoice;
    using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz;

    using Xunit;

    /// <summary>
    /// The texts the cashier reads: CashierMessages and StatusMessages. Expected texts are the
    /// resource names of their lines, separated by '|'; "Agent" stands for "Error 7: Hiba".
    /// </summary>
    public class MessagesTests
    {
        /// <summary>
        /// Every not-issued text starts with InvoiceNotIssued and adds a reason for each error
        /// kind. It ends with the Agent's code and message only when both exist and the message is
        /// not blank, and a transient error also says to retry later.
        /// </summary>
        [Theory]
        [InlineData(AgentErrorKind.None, 7, "Hiba", "InvoiceNotIssued|Agent")]
        [InlineData(AgentErrorKind.Transient, null, "Hiba", "InvoiceNotIssued|ReasonTransient|InvoiceRetryLater")]
        [InlineData(AgentErrorKind.Authorization, 7, "Hiba", "InvoiceNotIssued|ReasonSettings|Agent")]
        [InlineData(AgentErrorKind.Configuration, 7, " ", "InvoiceNotIssued|ReasonSettings")]
        [InlineData(AgentErrorKind.Duplicate, null, null, "InvoiceNotIssued|ReasonDuplicate")]
        [InlineData(AgentErrorKind.NotFound, 7, "Hiba", "InvoiceNotIssued|ReasonRejected|Agent")]
        public void Invoice_not_issued_gives_the_reason_what_to_do_and_the_Agents_words(object kind, int? code,
            string message, string expected)
        {
            Assert.Equal(Lines(expected), CashierMessages.InvoiceNotIssued((AgentErrorKind)kind, code, message));
        }

        /// <summary>
        /// ErrorWithReason has no leading line: kind None gives only the Agent's words, a message
        /// without a code gives TechnicalError with the trimmed message, and no message gives null.
        /// </summary>
        [Theory]
        [InlineData(AgentErrorKind.None, 7, "Hiba", "Agent")]
        [InlineData(AgentErrorKind.None, null, " Hiba ", "TechnicalError")]
        [InlineData(AgentErrorKind.None, null, null, null)]
        [InlineData(AgentErrorKind.Transient, null, null, "ReasonTransient")]
        [InlineData(AgentErrorKind.Unknown, 7, "Hiba", "ReasonRejected|Agent")]
        public void Error_of_a_document_gives_its_reason_and_details(object kind, int? code, string message, string expected)
        {
            Assert.Equal(Lines(expected), CashierMessages.ErrorWithReason((AgentErrorKind)kind, code, message));
        }

        /// <summary>
        /// No response or an exception gives NoAnswer, and a refused call gives Refused.
        /// AlreadyExisted wins over a duplicate flag, a duplicate shows the original's number or a
        /// dash when the number is blank, and otherwise FoundByQuery or Issued shows the invoice
        /// number.
        /// </summary>
        [Theory]
        [InlineData("error", RetryOutcome.NoAnswer, "RetryNoAnswer")]
        [InlineData("refused", RetryOutcome.Refused, "RetryRefused")]
        [InlineData("empty", RetryOutcome.NoAnswer, "RetryNoAnswer")]
        [InlineData("AlreadyExisted IsDuplicate IsSuccess", RetryOutcome.AlreadyExisted, "RetryAlreadyExisted")]
        [InlineData("IsDuplicate Original FoundByQuery", RetryOutcome.Duplicate, "RetryDuplicate O-1")]
        [InlineData("IsDuplicate Blank", RetryOutcome.Duplicate, "RetryDuplicate —")]
        [InlineData("FoundByQuery IsSuccess", RetryOutcome.FoundByQuery, "RetryFoundByQuery E-1")]
        [InlineData("IsSuccess", RetryOutcome.Issued, "RetryIssued E-1")]
        [InlineData("", RetryOutcome.AgentError, "InvoiceNotIssued|ReasonTransient|InvoiceRetryLater|Agent")]
        public void Retry_answer_gives_its_outcome_and_text(string answer, object expectedOutcome, string expected)
        {
            var outcome = (RetryOutcome)expectedOutcome;
            var document = new DocumentResponse
            {
                AlreadyExisted = answer.Contains("AlreadyExisted"),
                IsDuplicate = answer.Contains("IsDuplicate"),
                FoundByQuery = answer.Contains("FoundByQuery"),
                IsSuccess = answer.Contains("IsSuccess"),
                Original = answer.Contains("Original") ? new DocumentSummary { InvoiceNumber = "O-1" } : null,
                InvoiceNumber = answer.Contains("Blank") ? " " : "E-1",
                ErrorKind = AgentErrorKind.Transient,
                ErrorCode = 7,
                ErrorMessage = "Hiba"
            };
            // The call counts as successful unless the answer is "refused", and "empty" sends no
            // document.
            var response = new CommonResponse<DocumentResponse>
            {
                IsSuccess = answer != "refused",
                Response = answer == "empty" ? null : document
            };

            // For "error", no response is passed and a TimeoutException is given instead.
            var report = StatusMessages.Retried(answer == "error" ? null : response, answer == "error" ? new TimeoutException() : null);

            var parts = expected.Split(' ');
            Assert.Equal(outcome, report.Outcome);
            // A two-word expectation is a resource format filled with one argument, so
            // "RetryIssued E-1" formats RetryIssued with E-1; any other expectation is a list of
            // resource lines.
            Assert.Equal(parts.Length > 1 ? string.Format(TestData.Text(parts[0]), parts[1]) : Lines(expected), report.Message);
            // IsSuccess holds exactly for the outcomes declared at or before AlreadyExisted in
            // RetryOutcome.
            Assert.Equal(outcome <= RetryOutcome.AlreadyExisted, report.IsSuccess);
        }

        /// <summary>
        /// The texts of the resource names, one a line.
        /// </summary>
        private static string Lines(string names) => names == null ? null : string.Join(Environment.NewLine,
            names.Split('|').Select(n => n == "Agent" ? string.Format(TestData.Text(nameof(Language.AgentErrorWithCode)), 7, "Hiba")
                : n == "TechnicalError" ? string.Format(TestData.Text(n), "Hiba")
                : TestData.Text(n)));
    }
}
