-- ZalvaZo database schema (SQL Server, T-SQL): every table and column the code reads or writes.
-- Security tables are in dbo under their short names (usu_Usuario, gru_Grupo, ...); the legacy
-- security code (EVDANO.Seguridad.*) names the same tables SEG_XXX_NAME, given here as views over
-- them. The consulta schema holds the caches of the registry consults. Batches are separated by GO.

CREATE SCHEMA consulta
GO

-- Security --------------------------------------------------------------------------------------

CREATE TABLE dbo.uor_UsuarioOrigen (
    uor_Id int NOT NULL CONSTRAINT PK_uor_UsuarioOrigen PRIMARY KEY,
    uor_Nombre varchar(100) NOT NULL,
    uor_Interno bit NOT NULL DEFAULT (1),
    uor_Externo bit NOT NULL DEFAULT (0),
    uor_Publico bit NOT NULL DEFAULT (0)
);

CREATE TABLE dbo.uni_Unidad (
    uni_Id int NOT NULL CONSTRAINT PK_uni_Unidad PRIMARY KEY,
    uni_Nombre varchar(200) NOT NULL
);

CREATE TABLE dbo.usu_Usuario (
    usu_id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_usu_Usuario PRIMARY KEY,
    usu_login varchar(50) NOT NULL,
    usu_password varchar(250) NULL,
    usu_activo bit NULL,
    usu_Nombres varchar(200) NULL,
    usu_Documento varchar(255) NULL,
    usu_Unidad int NULL,
    usu_Email varchar(100) NULL,
    usu_Movil varchar(20) NULL,
    usu_Cargo varchar(100) NULL,
    usu_CampoVerificacion varchar(20) NULL,
    usu_MunId varchar(5) NULL,
    uor_Id int NOT NULL DEFAULT (0)
);
CREATE INDEX IX_usu_login ON dbo.usu_Usuario (usu_login);

CREATE TABLE dbo.gru_Grupo (
    gru_id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_gru_Grupo PRIMARY KEY,
    gru_nombre varchar(100) NOT NULL,
    gru_activo bit NOT NULL DEFAULT (1)
);

CREATE TABLE dbo.ugr_UsuarioGrupo (
    usu_id int NOT NULL CONSTRAINT FK_ugr_usu REFERENCES dbo.usu_Usuario (usu_id),
    gru_id int NOT NULL CONSTRAINT FK_ugr_gru REFERENCES dbo.gru_Grupo (gru_id)
);
CREATE INDEX IX_ugr_usu ON dbo.ugr_UsuarioGrupo (usu_id);

CREATE TABLE dbo.mod_Modulo (
    mod_id int NOT NULL CONSTRAINT PK_mod_Modulo PRIMARY KEY,
    mod_nombre varchar(100) NOT NULL
);

CREATE TABLE dbo.ope_Operacion (
    ope_id int NOT NULL CONSTRAINT PK_ope_Operacion PRIMARY KEY,
    ope_nombre varchar(200) NOT NULL,
    mod_id int NOT NULL CONSTRAINT FK_ope_mod REFERENCES dbo.mod_Modulo (mod_id),
    ope_auditar bit NOT NULL DEFAULT (0)
);

CREATE TABLE dbo.pgr_PermisoGrupo (
    gru_id int NOT NULL CONSTRAINT FK_pgr_gru REFERENCES dbo.gru_Grupo (gru_id),
    ope_id int NOT NULL CONSTRAINT FK_pgr_ope REFERENCES dbo.ope_Operacion (ope_id),
    CONSTRAINT PK_pgr_PermisoGrupo PRIMARY KEY (gru_id, ope_id)
);

-- Audit trail written by CAuditoria.log; ope_Id and usu_id are kept as given, without references.
CREATE TABLE dbo.aud_Auditoria (
    aud_Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_aud_Auditoria PRIMARY KEY,
    ope_Id int NOT NULL,
    usu_id int NOT NULL,
    aud_Fecha datetime NOT NULL DEFAULT (getdate()),
    aud_Comentario nvarchar(max) NULL,
    aud_Key1 nvarchar(255) NULL,
    aud_Key2 nvarchar(255) NULL,
    aud_Key3 nvarchar(255) NULL,
    aud_Key4 nvarchar(255) NULL
);

-- Addresses allowed to use the web services: one address, or a range "first-last".
CREATE TABLE dbo.ipa_IPAutorizada (
    ipa_Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_ipa_IPAutorizada PRIMARY KEY,
    ipa_IP varchar(100) NOT NULL,
    ipa_Activa bit NOT NULL DEFAULT (1)
);
CREATE UNIQUE INDEX IX_ipa_IP ON dbo.ipa_IPAutorizada (ipa_IP);

-- Services --------------------------------------------------------------------------------------

CREATE TABLE dbo.par_Parametro (
    par_Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_par_Parametro PRIMARY KEY,
    par_GrupoParametro varchar(100) NOT NULL,
    par_Parametro varchar(100) NOT NULL,
    par_Valor nvarchar(500) NULL,
    CONSTRAINT UQ_par_Parametro UNIQUE (par_GrupoParametro, par_Parametro)
);

-- Credentials per EPS and query type; acl_Clave is stored encrypted (CCryptor, CSeguridad.key).
CREATE TABLE dbo.acl_AlmacenClaves (
    acl_Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_acl_AlmacenClaves PRIMARY KEY,
    acl_Eps varchar(6) NOT NULL,
    acl_TipoConsulta int NOT NULL,
    acl_Usuario varchar(50) NOT NULL,
    acl_Clave varchar(250) NOT NULL,
    acl_ParametrosBloqueados bit NOT NULL DEFAULT (0)
);

-- Cache of a member's compensation consult (ServiciosCompensacion).
CREATE TABLE consulta.cai_CompensacionAfiliadoInformacion (
    cai_Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_cai_CompensacionAfiliadoInformacion PRIMARY KEY,
    cai_IdentificacionTipo varchar(5) NOT NULL,
    cai_IdentificacionNumero varchar(20) NOT NULL,
    cai_ExisteAfiliado bit NULL,
    cai_Apellido1 nvarchar(100) NULL,
    cai_Apellido2 nvarchar(100) NULL,
    cai_Nombre1 nvarchar(100) NULL,
    cai_Nombre2 nvarchar(100) NULL,
    cai_UltimoPeriodoCompensado date NULL,
    cai_EpsEoc nvarchar(200) NULL,
    cai_TipoAfiliacion nvarchar(100) NULL,
    cai_FechaConsulta datetime NULL,
    sco_Id int NULL
);
CREATE INDEX IX_cai_Identificacion ON consulta.cai_CompensacionAfiliadoInformacion (cai_IdentificacionTipo, cai_IdentificacionNumero);

CREATE TABLE consulta.cpc_CompensacionPeriodosCompensados (
    cpc_Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_cpc_CompensacionPeriodosCompensados PRIMARY KEY,
    cai_Id int NOT NULL CONSTRAINT FK_cpc_cai REFERENCES consulta.cai_CompensacionAfiliadoInformacion (cai_Id),
    cpc_EpsEoc nvarchar(200) NULL,
    cpc_PeriodoCompensado date NULL,
    cpc_DiasCompensados int NULL,
    cpc_TipoAfiliado nvarchar(100) NULL,
    cpc_Observacion nvarchar(500) NULL,
    cpc_FechaConsulta datetime NULL
);

-- Cache of a person's RUI consult (ConsultaPaginaRUIPlaywright).
CREATE TABLE consulta.rui_RuiAfiliado (
    rui_Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_rui_RuiAfiliado PRIMARY KEY,
    rui_IdentificacionTipo varchar(5) NOT NULL,
    rui_IdentificacionNumero varchar(20) NOT NULL,
    rui_ExisteAfiliado int NULL,
    rui_NombreCompleto nvarchar(300) NULL,
    rui_Edad nvarchar(20) NULL,
    rui_Genero nvarchar(20) NULL,
    rui_CiudadNombre nvarchar(100) NULL,
    rui_DepartamentoNombre nvarchar(100) NULL,
    rui_CiudadCodigo nvarchar(10) NULL,
    rui_DepartamentoCodigo nvarchar(10) NULL,
    rui_ClasificacionRUI nvarchar(50) NULL,
    rui_DescripcionClasificacionRUI nvarchar(300) NULL,
    rui_Fuente nvarchar(200) NULL,
    rui_Nacionalidad nvarchar(100) NULL,
    rui_GrupoSisbenIV nvarchar(20) NULL,
    rui_DescripcionGrupoSisbenIV nvarchar(300) NULL,
    rui_MunicipioSisbenNombre nvarchar(100) NULL,
    rui_DepartamentoSisbenNombre nvarchar(100) NULL,
    rui_MunicipioSisbenCodigo nvarchar(10) NULL,
    rui_DepartamentoSisbenCodigo nvarchar(10) NULL,
    rui_VigenciaSisben nvarchar(50) NULL,
    rui_FechaConsulta datetime NULL,
    sco_Id int NULL
);
CREATE INDEX IX_rui_Identificacion ON consulta.rui_RuiAfiliado (rui_IdentificacionTipo, rui_IdentificacionNumero);

-- Support file of a consult: its html in Blob Storage (container sco_Ruta, blob sco_Guid + ".html").
CREATE TABLE consulta.sco_SoporteConsulta (
    sco_Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_sco_SoporteConsulta PRIMARY KEY,
    sco_Guid varchar(36) NOT NULL,
    sco_Ruta varchar(100) NOT NULL,
    sco_Tipo varchar(50) NULL,
    sco_IdentificacionTipo varchar(5) NULL,
    sco_IdentificacionNumero varchar(20) NULL,
    sco_FechaConsulta datetime NULL
);

-- DANE codes of municipalities and departments, looked up by name (MetodosComunes).
CREATE TABLE dbo.dan_Dane (
    dan_DepartamentoCodigo varchar(2) NOT NULL,
    dan_DepartamentoNombre nvarchar(100) NOT NULL,
    dan_MunicipioCodigo varchar(5) NOT NULL,
    dan_MunicipioNombre nvarchar(100) NOT NULL
);
GO

-- Names used by the legacy security code -----------------------------------------------------------

CREATE VIEW dbo.SEG_USU_USUARIO AS SELECT * FROM dbo.usu_Usuario
GO
CREATE VIEW dbo.SEG_GRU_GRUPO AS SELECT * FROM dbo.gru_Grupo
GO
CREATE VIEW dbo.SEG_UGR_USUARIOGRUPO AS SELECT * FROM dbo.ugr_UsuarioGrupo
GO
CREATE VIEW dbo.SEG_MOD_MODULO AS SELECT * FROM dbo.mod_Modulo
GO
CREATE VIEW dbo.SEG_OPE_OPERACION AS SELECT * FROM dbo.ope_Operacion
GO
CREATE VIEW dbo.SEG_PGR_PERMISOGRUPO AS SELECT * FROM dbo.pgr_PermisoGrupo
GO
CREATE VIEW dbo.SEG_UNI_UNIDAD AS SELECT * FROM dbo.uni_Unidad
GO
CREATE VIEW dbo.SEG_UOR_USUARIOORIGEN AS SELECT * FROM dbo.uor_UsuarioOrigen
GO
