/*
 * Builds the plugin's initial database schema as an Entity Framework 6 code-first migration, with
 * an invoices table and a table of invoice lines. Up creates the lines table, which has a
 * cascading foreign key to invoices. It then creates the invoices table, which has a key to itself
 * through RelatedInvoiceId and several lookup indexes. Down undoes this in reverse: first the
 * foreign keys, then every index, then both tables. The migration runner calls Up when applying
 * and Down when rolling back.
 */
namespace Resto.Front.Api.SzamlazzInvocePlugin.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class InitialCreate : DbMigration
    {
        /// <summary>
        /// Every decimal column uses precision 18 and scale 4, so values keep four decimals and at
        /// most 14 integer digits, for example 12345.6789.
        /// </summary>
        public override void Up()
        {
            // Each line belongs to one invoice through InvoiceId, and cascadeDelete removes an
            // invoice's lines when the invoice row is deleted. The index on InvoiceId serves
            // lookups of an invoice's lines.
            CreateTable(
                "dbo.InvoiceLines",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        InvoiceId = c.Int(nullable: false),
                        Position = c.Int(nullable: false),
                        Name = c.String(maxLength: 255),
                        Code = c.String(maxLength: 50),
                        Quantity = c.Decimal(nullable: false, precision: 18, scale: 4),
                        Unit = c.String(maxLength: 50),
                        GrossAmount = c.Decimal(nullable: false, precision: 18, scale: 4),
                        VatCode = c.String(maxLength: 20),
                        NetUnitPrice = c.Decimal(nullable: false, precision: 18, scale: 4),
                        Net = c.Decimal(nullable: false, precision: 18, scale: 4),
                        Vat = c.Decimal(nullable: false, precision: 18, scale: 4),
                        Gross = c.Decimal(nullable: false, precision: 18, scale: 4),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.Invoices", t => t.InvoiceId, cascadeDelete: true)
                .Index(t => t.InvoiceId);
            
            // ExternalId is required and has a unique index, so inserting a second invoice with
            // the same value fails. RelatedInvoiceId points to another row of this table without
            // cascade delete, so an invoice cannot be deleted while another still references it.
            // FinalInvoiceId, CancelledById and DuplicateOfId are nullable ints with no foreign
            // key, and of these only FinalInvoiceId is indexed.
            CreateTable(
                "dbo.Invoices",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        Kind = c.Int(nullable: false),
                        OrderId = c.Guid(nullable: false),
                        OrderNumber = c.String(maxLength: 50),
                        ExternalId = c.String(nullable: false, maxLength: 50),
                        CreatedAt = c.DateTime(nullable: false),
                        Date = c.DateTime(nullable: false),
                        PaymentMethod = c.String(maxLength: 100),
                        Comment = c.String(maxLength: 1000),
                        BuyerClientType = c.Int(nullable: false),
                        BuyerName = c.String(maxLength: 255),
                        BuyerCountry = c.String(maxLength: 100),
                        BuyerZip = c.String(maxLength: 20),
                        BuyerCity = c.String(maxLength: 100),
                        BuyerAddress = c.String(maxLength: 255),
                        BuyerEmail = c.String(maxLength: 255),
                        BuyerSendEmail = c.Boolean(nullable: false),
                        BuyerTaxNumber = c.String(maxLength: 20),
                        BuyerEuTaxNumber = c.String(maxLength: 20),
                        NetTotal = c.Decimal(nullable: false, precision: 18, scale: 4),
                        VatTotal = c.Decimal(nullable: false, precision: 18, scale: 4),
                        GrossTotal = c.Decimal(nullable: false, precision: 18, scale: 4),
                        RelatedInvoiceId = c.Int(),
                        RelatedInvoiceNumber = c.String(maxLength: 50),
                        FinalInvoiceId = c.Int(),
                        CancelledById = c.Int(),
                        IsCorrected = c.Boolean(nullable: false),
                        DuplicateOfId = c.Int(),
                        Attempts = c.Int(nullable: false),
                        LastAttemptAt = c.DateTime(),
                        AnsweredAt = c.DateTime(),
                        IsSuccess = c.Boolean(nullable: false),
                        InvoiceNumber = c.String(maxLength: 50),
                        DocumentId = c.Long(),
                        Outstanding = c.Decimal(precision: 18, scale: 4),
                        ErrorCode = c.Int(),
                        ErrorMessage = c.String(maxLength: 1000),
                        ErrorKind = c.Int(nullable: false),
                        PdfPath = c.String(maxLength: 260),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.Invoices", t => t.RelatedInvoiceId)
                .Index(t => t.OrderId)
                .Index(t => t.OrderNumber)
                .Index(t => t.ExternalId, unique: true)
                .Index(t => t.Date)
                .Index(t => t.RelatedInvoiceId)
                .Index(t => t.FinalInvoiceId)
                .Index(t => t.InvoiceNumber);
            
        }
        
        /// <summary>
        /// Constraints go before indexes and tables because SQL Server will not drop a table that a
        /// foreign key still references.
        /// </summary>
        public override void Down()
        {
            // A foreign key is identified by its dependent table, column and principal table. The
            // self-reference on Invoices must be removed before that table can be dropped.
            DropForeignKey("dbo.Invoices", "RelatedInvoiceId", "dbo.Invoices");
            DropForeignKey("dbo.InvoiceLines", "InvoiceId", "dbo.Invoices");
            DropIndex("dbo.Invoices", new[] { "InvoiceNumber" });
            DropIndex("dbo.Invoices", new[] { "FinalInvoiceId" });
            DropIndex("dbo.Invoices", new[] { "RelatedInvoiceId" });
            DropIndex("dbo.Invoices", new[] { "Date" });
            DropIndex("dbo.Invoices", new[] { "ExternalId" });
            DropIndex("dbo.Invoices", new[] { "OrderNumber" });
            DropIndex("dbo.Invoices", new[] { "OrderId" });
            DropIndex("dbo.InvoiceLines", new[] { "InvoiceId" });
            // Dropping Invoices before InvoiceLines is allowed here only because both foreign keys
            // were already removed above.
            DropTable("dbo.Invoices");
            DropTable("dbo.InvoiceLines");
        }
    }
}
