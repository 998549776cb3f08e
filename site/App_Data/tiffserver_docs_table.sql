-- The table of the DB backend (session ts_backend DB), with the names of the ts_image_* and
-- ts_annotation_* settings: one row a document.
CREATE TABLE tiffserver_docs_table (
    doc_id NVARCHAR(450) NOT NULL PRIMARY KEY,
    doc_contents IMAGE NULL,
    doc_annotations NTEXT NULL
);
