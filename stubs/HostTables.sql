-- Stand-in for the host's tables that the plug-in's SQL reads (product data, categories, files,
-- related objects, the mobile platform's user map), and the directory of the person-directory
-- stand-in. Only the columns that SQL reads.
CREATE TABLE IF NOT EXISTS T_PLM_PDM_BASE (
    FID bigint PRIMARY KEY,
    FMASTERID bigint,
    FCODE varchar(100),
    FBUILDVER varchar(50),
    FCATEGORYID bigint,
    FISCHANGEOBJECT int DEFAULT 0
);

CREATE TABLE IF NOT EXISTS T_PLM_PDM_BASE_L (
    FID bigint,
    FLOCALEID int,
    FNAME varchar(255)
);

CREATE TABLE IF NOT EXISTS T_PLM_PDM_BASE_0 (
    FID bigint,
    FSPECIFICATION varchar(255),
    FMODEL varchar(255)
);

CREATE TABLE IF NOT EXISTS T_PLM_PDM_BASE_D (
    FID bigint,
    FFILEID varchar(100)
);

CREATE TABLE IF NOT EXISTS T_PLM_CFG_CATEGORY (
    FID bigint PRIMARY KEY,
    FCODE varchar(100)
);

CREATE TABLE IF NOT EXISTS T_PLM_PDM_PHYSICALFILE (
    FFILEID varchar(100) PRIMARY KEY,
    FFILENAME varchar(255),
    FFILESIZETEXT varchar(50)
);

CREATE TABLE IF NOT EXISTS T_PLM_CFG_RELATEDOBJECT (
    FID bigint,
    FRELATEDOBJECT bigint
);

CREATE TABLE IF NOT EXISTS T_SEC_XTUSERMAP (
    FOPENID varchar(100),
    FUSERID bigint
);

CREATE TABLE IF NOT EXISTS T_STUB_PERSON (
    FOPENID varchar(100) PRIMARY KEY,
    FNAME varchar(255),
    FPHOTOURL varchar(255)
);
