// Document to PowerPoint Deck: each selected page (every page of a selected document) on a slide of one
// PowerPoint deck, its picture above a line with its ID, name and Bates number.
var NS = 'xmlns:a="http://schemas.openxmlformats.org/drawingml/2006/main" xmlns:r="http://schemas.openxmlformats.org/officeDocument/2006/relationships" '
    + 'xmlns:p="http://schemas.openxmlformats.org/presentationml/2006/main"';
var REL = 'http://schemas.openxmlformats.org/officeDocument/2006/relationships/';
var PML = 'application/vnd.openxmlformats-officedocument.presentationml.';
var XML = '<?xml version="1.0" encoding="UTF-8" standalone="yes"?>\n';
var WIDTH = 12192000, HEIGHT = 6858000, CAPTION = 600000;   // a 16:9 slide, in EMU
var EMPTY_TREE = '<p:cSld><p:spTree><p:nvGrpSpPr><p:cNvPr id="1" name=""/><p:cNvGrpSpPr/><p:nvPr/></p:nvGrpSpPr><p:grpSpPr/></p:spTree></p:cSld>';

function exportDeck(settings, context) {
    var pages = [];
    context.items.forEach(function (item) {
        pages = pages.concat(item.mediaType === 'Document' ? oblaro.case.pages.forDocument(item.recordId) : [oblaro.case.get(item.recordId)]);
    });
    if (pages.length === 0) throw new Error('Select pages or documents in the Media Bar.');

    var zip = oblaro.zip.create();
    var slideIds = '', presentationRels = '', types = '';
    pages.forEach(function (page, i) {
        var n = i + 1;
        var picture = oblaro.imaging.render(page, { format: 'jpeg', height: 1080 });
        // the picture fitted into the slide above the caption, centred
        var scale = Math.min(WIDTH / picture.width, (HEIGHT - CAPTION) / picture.height);
        var cx = Math.round(picture.width * scale), cy = Math.round(picture.height * scale);
        var caption = [page.barcode, page.name, page.batesNumber].filter(function (s) { return s; }).join('   ');
        zip.add('ppt/media/image' + n + '.jpeg', picture.bytes);
        zip.add('ppt/slides/slide' + n + '.xml', XML + '<p:sld ' + NS + '><p:cSld><p:spTree>'
            + '<p:nvGrpSpPr><p:cNvPr id="1" name=""/><p:cNvGrpSpPr/><p:nvPr/></p:nvGrpSpPr><p:grpSpPr/>'
            + '<p:pic><p:nvPicPr><p:cNvPr id="2" name="Page"/><p:cNvPicPr/><p:nvPr/></p:nvPicPr>'
            + '<p:blipFill><a:blip r:embed="rId2"/><a:stretch><a:fillRect/></a:stretch></p:blipFill>'
            + '<p:spPr><a:xfrm><a:off x="' + Math.round((WIDTH - cx) / 2) + '" y="0"/><a:ext cx="' + cx + '" cy="' + cy + '"/></a:xfrm><a:prstGeom prst="rect"><a:avLst/></a:prstGeom></p:spPr></p:pic>'
            + '<p:sp><p:nvSpPr><p:cNvPr id="3" name="Caption"/><p:cNvSpPr txBox="1"/><p:nvPr/></p:nvSpPr>'
            + '<p:spPr><a:xfrm><a:off x="0" y="' + (HEIGHT - CAPTION) + '"/><a:ext cx="' + WIDTH + '" cy="' + CAPTION + '"/></a:xfrm><a:prstGeom prst="rect"><a:avLst/></a:prstGeom></p:spPr>'
            + '<p:txBody><a:bodyPr anchor="ctr"/><a:lstStyle/><a:p><a:pPr algn="ctr"/><a:r><a:rPr lang="en-US" sz="2000"/><a:t>' + escape(caption) + '</a:t></a:r></a:p></p:txBody></p:sp>'
            + '</p:spTree></p:cSld><p:clrMapOvr><a:masterClrMapping/></p:clrMapOvr></p:sld>');
        zip.add('ppt/slides/_rels/slide' + n + '.xml.rels', rels([['slideLayout', '../slideLayouts/slideLayout1.xml'], ['image', '../media/image' + n + '.jpeg']]));
        slideIds += '<p:sldId id="' + (255 + n) + '" r:id="rId' + (n + 2) + '"/>';
        presentationRels += rel('rId' + (n + 2), 'slide', 'slides/slide' + n + '.xml');
        types += '<Override PartName="/ppt/slides/slide' + n + '.xml" ContentType="' + PML + 'slide+xml"/>';
        oblaro.progress(n / pages.length, page.name);
    });

    zip.add('[Content_Types].xml', XML + '<Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types">'
        + '<Default Extension="rels" ContentType="application/vnd.openxmlformats-package.relationships+xml"/>'
        + '<Default Extension="xml" ContentType="application/xml"/><Default Extension="jpeg" ContentType="image/jpeg"/>'
        + '<Override PartName="/ppt/presentation.xml" ContentType="' + PML + 'presentation.main+xml"/>'
        + '<Override PartName="/ppt/slideMasters/slideMaster1.xml" ContentType="' + PML + 'slideMaster+xml"/>'
        + '<Override PartName="/ppt/slideLayouts/slideLayout1.xml" ContentType="' + PML + 'slideLayout+xml"/>'
        + '<Override PartName="/ppt/theme/theme1.xml" ContentType="application/vnd.openxmlformats-officedocument.theme+xml"/>'
        + types + '</Types>');
    zip.add('_rels/.rels', rels([['officeDocument', 'ppt/presentation.xml']]));
    zip.add('ppt/presentation.xml', XML + '<p:presentation ' + NS + '><p:sldMasterIdLst><p:sldMasterId id="2147483648" r:id="rId1"/></p:sldMasterIdLst>'
        + '<p:sldIdLst>' + slideIds + '</p:sldIdLst><p:sldSz cx="' + WIDTH + '" cy="' + HEIGHT + '"/><p:notesSz cx="6858000" cy="9144000"/></p:presentation>');
    zip.add('ppt/_rels/presentation.xml.rels', rels([['slideMaster', 'slideMasters/slideMaster1.xml'], ['theme', 'theme/theme1.xml']], presentationRels));
    zip.add('ppt/slideMasters/slideMaster1.xml', XML + '<p:sldMaster ' + NS + '>' + EMPTY_TREE
        + '<p:clrMap bg1="lt1" tx1="dk1" bg2="lt2" tx2="dk2" accent1="accent1" accent2="accent2" accent3="accent3" accent4="accent4" accent5="accent5" accent6="accent6" hlink="hlink" folHlink="folHlink"/>'
        + '<p:sldLayoutIdLst><p:sldLayoutId id="2147483649" r:id="rId1"/></p:sldLayoutIdLst></p:sldMaster>');
    zip.add('ppt/slideMasters/_rels/slideMaster1.xml.rels', rels([['slideLayout', '../slideLayouts/slideLayout1.xml'], ['theme', '../theme/theme1.xml']]));
    zip.add('ppt/slideLayouts/slideLayout1.xml', XML + '<p:sldLayout ' + NS + ' type="blank">' + EMPTY_TREE + '<p:clrMapOvr><a:masterClrMapping/></p:clrMapOvr></p:sldLayout>');
    zip.add('ppt/slideLayouts/_rels/slideLayout1.xml.rels', rels([['slideMaster', '../slideMasters/slideMaster1.xml']]));
    zip.add('ppt/theme/theme1.xml', XML + theme());
    return oblaro.output.save(context.items[0].barcode + '.pptx', zip.toBytes());
}

function escape(text) {
    return String(text).replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/>/g, '&gt;').replace(/"/g, '&quot;');
}

function rel(id, type, target) { return '<Relationship Id="' + id + '" Type="' + REL + type + '" Target="' + target + '"/>'; }

// a relationships part: the listed targets as rId1, rId2, ..., then any more already written
function rels(list, more) {
    return XML + '<Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships">'
        + list.map(function (r, i) { return rel('rId' + (i + 1), r[0], r[1]); }).join('') + (more || '') + '</Relationships>';
}

// the plainest complete theme: its colours, fonts and three of each style
function theme() {
    function color(name, rgb) { return '<a:' + name + '><a:srgbClr val="' + rgb + '"/></a:' + name + '>'; }
    function three(item) { return item + item + item; }
    var fill = '<a:solidFill><a:schemeClr val="phClr"/></a:solidFill>';
    return '<a:theme xmlns:a="http://schemas.openxmlformats.org/drawingml/2006/main" name="Office"><a:themeElements>'
        + '<a:clrScheme name="Office">' + color('dk1', '000000') + color('lt1', 'FFFFFF') + color('dk2', '1F497D') + color('lt2', 'EEECE1')
        + color('accent1', '4F81BD') + color('accent2', 'C0504D') + color('accent3', '9BBB59') + color('accent4', '8064A2')
        + color('accent5', '4BACC6') + color('accent6', 'F79646') + color('hlink', '0000FF') + color('folHlink', '800080') + '</a:clrScheme>'
        + '<a:fontScheme name="Office"><a:majorFont><a:latin typeface="Calibri"/><a:ea typeface=""/><a:cs typeface=""/></a:majorFont>'
        + '<a:minorFont><a:latin typeface="Calibri"/><a:ea typeface=""/><a:cs typeface=""/></a:minorFont></a:fontScheme>'
        + '<a:fmtScheme name="Office"><a:fillStyleLst>' + three(fill) + '</a:fillStyleLst>'
        + '<a:lnStyleLst>' + three('<a:ln w="9525">' + fill + '</a:ln>') + '</a:lnStyleLst>'
        + '<a:effectStyleLst>' + three('<a:effectStyle><a:effectLst/></a:effectStyle>') + '</a:effectStyleLst>'
        + '<a:bgFillStyleLst>' + three(fill) + '</a:bgFillStyleLst></a:fmtScheme>'
        + '</a:themeElements></a:theme>';
}
