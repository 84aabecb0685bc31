#!/usr/bin/env python3
"""Writes Sample.xlsx, the sample workbook read by Competition.ImportFromExcel.

Standard library only: the workbook is written as hand-made SpreadsheetML in a zip. Text cells go
through the shared string table (the workbook reader reads no inline strings); numbers are plain
values; dates are Excel serial day numbers. Run: python3 make_sample.py [output path]
"""

import datetime
import os
import sys
import zipfile
from xml.sax.saxutils import escape

# Events sheet: header in row 1, one round of one distance per row from row 2.
EVENT_HEADER = ["Number", "Division", "Gender", "Distance", "Round", "Format",
                "Qualification Table", "On The Line", "Rules"]
STANDARD = "OBLAVAN Standard Competition"
EVENTS = [
    [1, "Senior Men", "Male", 500, "Semi", "All Finals", "Standard", "6-8", STANDARD],
    [2, "Junior Women", "Female", 500, "Final", "All Finals", "Direct Final", "8-8", STANDARD],
    [3, "Senior Men", "Male", 500, "Final", "All Finals", "Standard", "6-8", STANDARD],
    [4, "Senior Men", "Male", 1000, "Semi", "All Finals", "Standard", "6-8", STANDARD],
    [5, "Junior Women", "Female", 1000, "Final", "All Finals", "Direct Final", "8-8", STANDARD],
    [6, "Senior Men", "Male", 1000, "Final", "All Finals", "Standard", "6-8", STANDARD],
]

# Skaters sheet: a title in row 1, the header in row 2, one skater per row from row 3.
SKATER_TITLE = "Skater List"
SKATER_HEADER = ["Skater Number", "First Name", "Last Name", "Gender", "Date of Birth",
                 "Racing Division", "Club", "OBLAVAN Member No.", "Tags",
                 "Distance", "Time", "Distance", "Time"]
D = datetime.date
SKATERS = [
    # number, first, last, gender, birth date, division, club, member no., tags, 500 seed, 1000 seed
    [101, "Adam", "Berg", "M", D(1998, 3, 14), "Senior Men", "Northside Speed Club", "100101", None, "41.870", "1:26.310"],
    [102, "Bruno", "Carver", "M", D(2000, 7, 2), "Senior Men", "NSC", "100102", None, "42.150", "1:27.040"],
    [103, "Carl", "Dorsey", "M", D(1996, 11, 23), "Senior Men", "Lakeview Skating Club", "100103", None, "42.480", "1:26.950"],
    [104, "Dmitri", "Ekholm", "M", D(2001, 1, 9), "Senior Men", "LSC", None, "Rookie", "42.730", "1:28.120"],
    [105, "Evan", "Fisk", "M", D(1999, 5, 30), "Senior Men", "Riverside Blades", "100105", None, "43.010", "1:28.560"],
    [106, "Felix", "Grant", "M", D(1997, 8, 17), "Senior Men", None, "100106", None, "43.340", "1:29.070"],
    [107, "Gustav", "Holm", "M", D(2002, 2, 4), "Senior Men", "Northside Speed Club", None, "Rookie, Local", "43.620", "1:29.480"],
    [108, "Hugo", "Ivers", "M", D(1995, 12, 1), "Senior Men", "Lakeview Skating Club", "100108", None, "43.950", "1:30.230"],
    [109, "Ivan", "Jansen", "M", D(2000, 10, 12), "Senior Men", None, None, "Local", "44.280", "1:30.870"],
    [110, "Jonas", "Kell", "M", D(1998, 6, 26), "Senior Men", "NSC", "100110", None, "44.610", "1:31.540"],
    [201, "Anna", "Moss", "F", D(2008, 9, 5), "Junior Women", "Northside Speed Club", "100201", None, "46.320", "1:35.410"],
    [202, "Beth", "Nolan", "F", D(2007, 4, 28), "Junior Women", "LSC", "100202", None, "46.870", "1:36.020"],
    [203, "Clara", "Olsen", "F", D(2009, 1, 15), "Junior Women", None, None, "Rookie", "47.540", "1:37.390"],
    [204, "Dana", "Pike", "F", D(2008, 12, 3), "Junior Women", "Lakeview Skating Club", "100204", None, "48.110", "1:38.250"],
    [205, "Eva", "Quist", "F", D(2007, 7, 21), "Junior Women", "Northside Speed Club", None, None, "48.760", "1:39.800"],
]

class Strings:
    """The shared string table."""

    def __init__(self):
        self.items = []
        self.index = {}

    def add(self, text):
        if text not in self.index:
            self.index[text] = len(self.items)
            self.items.append(text)
        return self.index[text]

    def xml(self):
        body = "".join(f"<si><t xml:space=\"preserve\">{escape(s)}</t></si>" for s in self.items)
        return (f'<?xml version="1.0" encoding="UTF-8" standalone="yes"?>\n'
                f'<sst xmlns="http://schemas.openxmlformats.org/spreadsheetml/2006/main" '
                f'count="{len(self.items)}" uniqueCount="{len(self.items)}">{body}</sst>')


def column_letters(index):
    letters = ""
    index += 1
    while index:
        index, rest = divmod(index - 1, 26)
        letters = chr(65 + rest) + letters
    return letters


def excel_serial(date):
    return (date - datetime.date(1899, 12, 30)).days


def sheet_xml(rows, strings):
    """rows: lists of cells; a cell is None (left out), str, int or datetime.date."""
    out = []
    for r, row in enumerate(rows, start=1):
        cells = []
        for c, value in enumerate(row):
            if value is None:
                continue
            ref = f"{column_letters(c)}{r}"
            if isinstance(value, str):
                cells.append(f'<c r="{ref}" t="s"><v>{strings.add(value)}</v></c>')
            elif isinstance(value, datetime.date):
                cells.append(f'<c r="{ref}"><v>{excel_serial(value)}</v></c>')
            else:
                cells.append(f'<c r="{ref}"><v>{value}</v></c>')
        out.append(f'<row r="{r}">{"".join(cells)}</row>')
    return ('<?xml version="1.0" encoding="UTF-8" standalone="yes"?>\n'
            '<worksheet xmlns="http://schemas.openxmlformats.org/spreadsheetml/2006/main">'
            f'<sheetData>{"".join(out)}</sheetData></worksheet>')


CONTENT_TYPES = """<?xml version="1.0" encoding="UTF-8" standalone="yes"?>
<Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types">
<Default Extension="rels" ContentType="application/vnd.openxmlformats-package.relationships+xml"/>
<Default Extension="xml" ContentType="application/xml"/>
<Override PartName="/xl/workbook.xml" ContentType="application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml"/>
<Override PartName="/xl/worksheets/sheet1.xml" ContentType="application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml"/>
<Override PartName="/xl/worksheets/sheet2.xml" ContentType="application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml"/>
<Override PartName="/xl/sharedStrings.xml" ContentType="application/vnd.openxmlformats-officedocument.spreadsheetml.sharedStrings+xml"/>
</Types>"""

ROOT_RELS = """<?xml version="1.0" encoding="UTF-8" standalone="yes"?>
<Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships">
<Relationship Id="rId1" Type="http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument" Target="xl/workbook.xml"/>
</Relationships>"""

WORKBOOK = """<?xml version="1.0" encoding="UTF-8" standalone="yes"?>
<workbook xmlns="http://schemas.openxmlformats.org/spreadsheetml/2006/main" xmlns:r="http://schemas.openxmlformats.org/officeDocument/2006/relationships">
<sheets>
<sheet name="Events" sheetId="1" r:id="rId1"/>
<sheet name="Skaters" sheetId="2" r:id="rId2"/>
</sheets>
</workbook>"""

WORKBOOK_RELS = """<?xml version="1.0" encoding="UTF-8" standalone="yes"?>
<Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships">
<Relationship Id="rId1" Type="http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet" Target="worksheets/sheet1.xml"/>
<Relationship Id="rId2" Type="http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet" Target="worksheets/sheet2.xml"/>
<Relationship Id="rId3" Type="http://schemas.openxmlformats.org/officeDocument/2006/relationships/sharedStrings" Target="sharedStrings.xml"/>
</Relationships>"""

def main():
    target = sys.argv[1] if len(sys.argv) > 1 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "Sample.xlsx")
    strings = Strings()
    events = sheet_xml([EVENT_HEADER] + EVENTS, strings)
    skaters = sheet_xml([[SKATER_TITLE], SKATER_HEADER]
                        + [row[:9] + [500, row[9], 1000, row[10]] for row in SKATERS], strings)

    # Fixed timestamps keep the file the same from run to run.
    with zipfile.ZipFile(target, "w", zipfile.ZIP_DEFLATED) as z:
        for name, text in [("[Content_Types].xml", CONTENT_TYPES),
                           ("_rels/.rels", ROOT_RELS),
                           ("xl/workbook.xml", WORKBOOK),
                           ("xl/_rels/workbook.xml.rels", WORKBOOK_RELS),
                           ("xl/worksheets/sheet1.xml", events),
                           ("xl/worksheets/sheet2.xml", skaters),
                           ("xl/sharedStrings.xml", strings.xml())]:
            info = zipfile.ZipInfo(name, date_time=(2024, 1, 1, 0, 0, 0))
            info.compress_type = zipfile.ZIP_DEFLATED
            z.writestr(info, text.encode("utf-8"))
    print(target)


if __name__ == "__main__":
    main()
