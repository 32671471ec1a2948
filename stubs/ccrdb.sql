-- Stand-in for the Visual FoxPro database CCRDB.DBC, as an SQLite file for stubs/OleDb.cs:
--   mkdir -p DBF && sqlite3 DBF/CCRDB.DBC < stubs/ccrdb.sql
-- The tables and columns that src/DataAccess.cs queries, and in htmls the pages it reads by name,
-- stored in upper case. Each page head ends where the code's own output carries on.

CREATE TABLE mainfile (docid NUMERIC, parentid NUMERIC, title TEXT, year NUMERIC,
	month NUMERIC, day NUMERIC, contents TEXT);
CREATE TABLE htmls (filename TEXT, length NUMERIC, contents BLOB);
CREATE TABLE subjects (subid NUMERIC, subject TEXT);
CREATE TABLE sub2doc (subid NUMERIC, docid NUMERIC);
CREATE TABLE issuers (issuerid NUMERIC, issuer TEXT);
CREATE TABLE iss2doc (issuerid NUMERIC, docid NUMERIC);
CREATE TABLE authors (authorid NUMERIC, author TEXT);
CREATE TABLE auth2doc (authorid NUMERIC, docid NUMERIC);

INSERT INTO htmls (filename, contents) VALUES ('COVER.HTM', CAST('<html><head>
<meta http-equiv="Content-Type" content="text/html; charset=gb2312"><title>NORTETIX</title></head>
<body><h1>NORTETIX</h1>
<ul><li><a href="navigator.htm">Navigator</a></li><li><a href="tocsubjs.htm">Subjects tree</a></li>
<li><a href="years.htm">Years</a></li><li><a href="subjects.htm">Subjects</a></li>
<li><a href="issuers.htm">Issuers</a></li></ul>
<form action="titlelist.htm" method="get">
<input type="hidden" name="type" value="k"><input type="hidden" name="page" value="0">
<p>Title <input name="T1"> and <input name="T2">
<label><input type="checkbox" name="C1" value="ON"> full text</label></p>
<p>Author <input name="T3"> and <input name="T4"></p>
<p><input type="submit" value="Search"></p>
</form></body></html>' AS BLOB));

INSERT INTO htmls (filename, contents) VALUES ('TOC.HTM', CAST('<html xmlns:mytree><head>
<meta http-equiv="Content-Type" content="text/html; charset=gb2312">
<?IMPORT namespace="mytree" implementation="treeview.htc">
<style>mytree\:treenode { display: block; margin-left: 1.5em; }
mytree\:treenode:before { content: attr(text); }
mytree\:treenode[text^="Loading"] { display: none; }</style></head>
<body><mytree:TREEVIEW>' AS BLOB));

INSERT INTO htmls (filename, contents) VALUES ('LISTHEAD.HTM', CAST('<html><head>
<meta http-equiv="Content-Type" content="text/html; charset=gb2312"><title>Titles</title>
<style>.number, .date { color: gray; } .links { padding-top: 1em; } .tip { display: none; }</style>
<script>function starthover() {} function endtip() {}</script></head>
<body><table border="0" width="100%"><tr><td>
<table border="0" width="100%"><tr>' AS BLOB));

INSERT INTO htmls (filename, contents) VALUES ('CONHEAD.HTM', CAST('<html><head>
<meta http-equiv="Content-Type" content="text/html; charset=gb2312"><title>Document</title>
<style>.titleB, .titles { font-weight: bold; text-align: center; } .titleN, .contents_C { text-align: center; }
.headingB { font-weight: bold; } .inscriberR { text-align: right; }</style></head>
<body><p class="contents">' AS BLOB));

INSERT INTO htmls (filename, contents) VALUES ('SUBHEAD.HTM', CAST('<html><head>
<meta http-equiv="Content-Type" content="text/html; charset=gb2312"><title>Subjects</title></head>
<body><form action="titlelist.htm" method="get">
<input type="hidden" name="type" value="s"><input type="hidden" name="page" value="0">
<p><input type="submit" value="List"></p>
<select name="sid" size="20">' AS BLOB));

INSERT INTO htmls (filename, contents) VALUES ('ISSHEAD.HTM', CAST('<html><head>
<meta http-equiv="Content-Type" content="text/html; charset=gb2312"><title>Issuers</title></head>
<body><form action="titlelist.htm" method="get">
<input type="hidden" name="type" value="i"><input type="hidden" name="page" value="0">
<p><input type="submit" value="List"></p>
<select name="iid" size="20">' AS BLOB));

INSERT INTO htmls (filename, contents) VALUES ('NOKEYWORD.HTM', CAST('<html><head>
<meta http-equiv="Content-Type" content="text/html; charset=gb2312"><title>No keyword</title></head>
<body><p>Please enter a word to search for.</p><p><a href="/">Back</a></p></body></html>' AS BLOB));

INSERT INTO htmls (filename, contents) VALUES ('NOHIT.HTM', CAST('<html><head>
<meta http-equiv="Content-Type" content="text/html; charset=gb2312"><title>No hit</title></head>
<body><p>No document matches.</p><p><a href="/">Back</a></p></body></html>' AS BLOB));

INSERT INTO htmls (filename, contents) VALUES ('1X1.GIF',
	X'47494638396101000100800000000000FFFFFF21F90401000000002C00000000010001000002024401003B');

UPDATE htmls SET length = length(contents);
