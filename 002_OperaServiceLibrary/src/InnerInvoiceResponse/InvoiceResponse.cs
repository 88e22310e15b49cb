// The root and the nested XML types of the invoice response that InnerInvoiceResponse.cs names and
// does not hold, in the same generated form; the nested ones carry no members, as that file reads none.
namespace InnerInvoiceResponse {
    using System.Xml.Serialization;

    /// <remarks/>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="", IsNullable=false)]
    public partial class InvoiceResponse {
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("Invoice", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public InvoiceResponseInvoice[] Invoice { get; set; }
    }

    /// <remarks/>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class InvoiceResponseInvoiceAddressAddressLine {
    }

    /// <remarks/>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class InvoiceResponseInvoiceBillNumber {
    }

    /// <remarks/>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class InvoiceResponseInvoiceBillItemsVatCode {
    }
}
