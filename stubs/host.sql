-- Stand-in for the host platform's own tables that the tool reads and writes.
CREATE TABLE t_meta_convertrule (FID varchar(100) PRIMARY KEY, FSOURCEFORMID varchar(100), FTARGETFORMID varchar(100));
CREATE TABLE T_BAS_USERPARAMETER (FUSERID bigint, FPARAMKEY varchar(100), FVALUE varchar(2000), PRIMARY KEY (FUSERID, FPARAMKEY));
