// Custom Transcript Report: each selected deposition's transcript, line by line, as a PDF.
async function generateReport(settings, context) {
    var depositions = context.items.filter(function (item) { return item.mediaType === 'Deposition'; });
    if (depositions.length === 0) throw new Error('Select a deposition in the Media Bar.');
    oblaro.lib.load('pdf-lib');
    var saved = [];
    for (var i = 0; i < depositions.length; i++) {
        var deposition = oblaro.case.depositions.get(depositions[i].recordId);
        var pdf = await PDFLib.PDFDocument.create();
        var font = await pdf.embedFont(PDFLib.StandardFonts.Courier);
        var bold = await pdf.embedFont(PDFLib.StandardFonts.CourierBold);
        var page = pdf.addPage(PDFLib.PageSizes.Letter);
        var y = 738;
        page.drawText(clean((deposition.deponent || deposition.name) + '  ' + (deposition.friendlyDate || '')), { x: 54, y: y, size: 12, font: bold });
        y -= 24;
        oblaro.media.transcript(deposition).forEach(function (line) {
            if (y < 54) { page = pdf.addPage(PDFLib.PageSizes.Letter); y = 738; }
            page.drawText(clean(line.pgLn + '  ' + (line.prefix ? line.prefix + '  ' : '') + line.text), { x: 54, y: y, size: 10, font: font });
            y -= 14;
        });
        // pdf-lib waits between batches of objects with setTimeout, which a plugin has not: write them in one go.
        var bytes = await pdf.save({ objectsPerTick: Infinity });
        saved.push(oblaro.output.save(deposition.barcode + ' transcript.pdf', bytes));
        oblaro.progress((i + 1) / depositions.length, deposition.name);
    }
    return saved;
}

function clean(text) { return String(text).replace(/\s/g, ' '); }
