#!/usr/bin/env python3
"""Stand-in for the online e-invoice validation service that OnlineValidator posts to.

The real service cannot be reached from the build machines. This one serves POST /api/validate
on 127.0.0.1 at the port given on the command line, takes the multipart part "erechnung" (the
shape OnlineValidator.Validate sends) and checks it for real: well-formed XML, a UBL
Invoice/CreditNote or CII CrossIndustryInvoice root, and the presence of invoice number, issue
date, currency, seller and buyer name. It answers with the JSON object that Validate reads.

    python3 stubs/validator_service.py 8931
"""
import email.parser
import email.policy
import html
import json
import sys
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, HTTPServer

UBL = {"Invoice": "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2",
       "CreditNote": "urn:oasis:names:specification:ubl:schema:xsd:CreditNote-2"}
CAC = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2"
CBC = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2"
RSM = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100"
RAM = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100"
UDT = "urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100"
NS = {"cac": CAC, "cbc": CBC, "rsm": RSM, "ram": RAM, "udt": UDT}

UBL_FIELDS = [("Rechnungsnummer (BT-1)", "cbc:ID"),
              ("Rechnungsdatum (BT-2)", "cbc:IssueDate"),
              ("Währung (BT-5)", "cbc:DocumentCurrencyCode"),
              ("Name des Verkäufers (BT-27)", "cac:AccountingSupplierParty/cac:Party/cac:PartyLegalEntity/cbc:RegistrationName"),
              ("Name des Käufers (BT-44)", "cac:AccountingCustomerParty/cac:Party/cac:PartyLegalEntity/cbc:RegistrationName")]
CII_TRADE = "rsm:SupplyChainTradeTransaction/"
CII_FIELDS = [("Rechnungsnummer (BT-1)", "rsm:ExchangedDocument/ram:ID"),
              ("Rechnungsdatum (BT-2)", "rsm:ExchangedDocument/ram:IssueDateTime/udt:DateTimeString"),
              ("Währung (BT-5)", CII_TRADE + "ram:ApplicableHeaderTradeSettlement/ram:InvoiceCurrencyCode"),
              ("Name des Verkäufers (BT-27)", CII_TRADE + "ram:ApplicableHeaderTradeAgreement/ram:SellerTradeParty/ram:Name"),
              ("Name des Käufers (BT-44)", CII_TRADE + "ram:ApplicableHeaderTradeAgreement/ram:BuyerTradeParty/ram:Name")]


def check(data):
    """Returns the list of (check, passed) for the received invoice bytes."""
    try:
        root = ET.fromstring(data)
    except ET.ParseError:
        return [("Wohlgeformtes XML", False)]
    results = [("Wohlgeformtes XML", True)]
    if root.tag in ("{%s}%s" % (ns, name) for name, ns in UBL.items()):
        fields = UBL_FIELDS
    elif root.tag == "{%s}CrossIndustryInvoice" % RSM:
        fields = CII_FIELDS
    else:
        return results + [("Wurzelelement einer UBL- oder CII-Rechnung", False)]
    results.append(("Wurzelelement einer UBL- oder CII-Rechnung", True))
    for label, path in fields:
        node = root.find(path, NS)
        results.append((label + " vorhanden", node is not None and bool((node.text or "").strip())))
    return results


def answer(results):
    failed = [name for name, ok in results if not ok]
    valid = not failed
    rows = "".join("<tr><td>%s</td><td>%s</td></tr>" % (html.escape(name), "bestanden" if ok else "nicht bestanden")
                   for name, ok in results)
    return {"validation": {
        "valid": valid,
        "acceptable": valid,
        "validityExplanation": "Alle Prüfungen bestanden." if valid else "Nicht bestanden: " + ", ".join(failed) + ".",
        "acceptabilityExplanation": "Die Rechnung kann angenommen werden." if valid else "Die Rechnung sollte abgelehnt werden.",
        "report": "<html><body><h1>Prüfbericht</h1><table>%s</table></body></html>" % rows}}


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        if self.path != "/api/validate":
            return self.send_error(404)
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        message = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(
            b"Content-Type: " + self.headers.get("Content-Type", "").encode() + b"\r\n\r\n" + body)
        part = None
        if message.is_multipart():
            part = next((p for p in message.iter_parts() if p.get_param("name", header="content-disposition") == "erechnung"), None)
        if part is None:
            return self.send_error(400, "Teil 'erechnung' fehlt")
        reply = json.dumps(answer(check(part.get_payload(decode=True)))).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(reply)))
        self.end_headers()
        self.wfile.write(reply)


if __name__ == "__main__":
    HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
