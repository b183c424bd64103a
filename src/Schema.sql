-- Tables of the four forms the managers keep (T_ + FormId), with the columns they read and write.
CREATE TABLE IF NOT EXISTS T_PLM_STD_COMMUNICATE (
    FID bigserial PRIMARY KEY,
    FMASTERID bigint,
    FCREATUSEROPENID varchar(100),
    FPRODUCTID bigint,
    FSTATE int,
    FCREATETIME timestamp
);

CREATE TABLE IF NOT EXISTS T_PLM_STD_JOINUSER (
    FID bigserial PRIMARY KEY,
    FMASTERID bigint,
    FUSEROPENID varchar(100),
    FCOMMUNICATEID bigint
);

CREATE TABLE IF NOT EXISTS T_PLM_STD_TOPIC (
    FID bigserial PRIMARY KEY,
    FMASTERID bigint,
    FTITLE varchar(255),
    FCONTENT text,
    FANNOTATION bytea,
    FPICTYPE varchar(50),
    FCREATUSEROPENID varchar(100),
    FCOMMUNICATEID bigint,
    FCREATETIME timestamp,
    FISTOP int
);

CREATE TABLE IF NOT EXISTS T_PLM_STD_REPLY (
    FID bigserial PRIMARY KEY,
    FMASTERID bigint,
    FCONTENT text,
    FPIC bytea,
    FPICTYPE varchar(50),
    FCREATUSEROPENID varchar(100),
    FPARENTID bigint,
    FCREATETIME timestamp,
    FTOPICID bigint
);
