-- ZalvaZo demo data (SQL Server, T-SQL), loaded after schema.sql.
-- Users (all with password Demo2026*, stored as EVDANO.CLib.CCryptor.Encrypt(password, CSeguridad.key)):
--   demo     active; group "Consultas masivas": operations 101..108, not 109
--   inactivo inactive; same group
--   revisor  active; group "Revision": operations 101, 108 and 109
-- The inactive group "Grupo inactivo" would grant 109 to demo; inactive groups grant nothing.

INSERT INTO dbo.uor_UsuarioOrigen (uor_Id, uor_Nombre, uor_Interno, uor_Externo, uor_Publico)
VALUES (1, 'Interno', 1, 0, 0), (2, 'Externo', 0, 1, 0);

INSERT INTO dbo.uni_Unidad (uni_Id, uni_Nombre) VALUES (1, 'Unidad principal');

INSERT INTO dbo.mod_Modulo (mod_id, mod_nombre)
VALUES (1, 'Certificados'), (2, 'Resultados'), (41, 'Administracion de usuarios');

INSERT INTO dbo.ope_Operacion (ope_id, ope_nombre, mod_id, ope_auditar) VALUES
    (101, 'ConsultaBasicaCargueMasivo', 1, 1),
    (102, 'AfiliacionCargueMasivo', 1, 1),
    (103, 'AfiliacionMigracionCargueMasivo', 1, 1),
    (104, 'ProcuraduriaCargueMasivo', 1, 1),
    (105, 'ContraloriaCargueMasivo', 1, 1),
    (106, 'DatacreditoCargueMasivo', 1, 1),
    (107, 'SisbenCargueMasivo', 1, 1),
    (108, 'ConsultarProcesosUsuarios', 2, 1),
    (109, 'ConsultarProcesosTodosUsuarios', 2, 1),
    (4100202, 'Crear usuario', 41, 1),
    (4100203, 'Actualizar usuario', 41, 1),
    (4100205, 'Eliminar usuario', 41, 1);

SET IDENTITY_INSERT dbo.gru_Grupo ON;
INSERT INTO dbo.gru_Grupo (gru_id, gru_nombre, gru_activo)
VALUES (1, 'Consultas masivas', 1), (2, 'Revision', 1), (3, 'Grupo inactivo', 0);
SET IDENTITY_INSERT dbo.gru_Grupo OFF;

INSERT INTO dbo.pgr_PermisoGrupo (gru_id, ope_id) VALUES
    (1, 101), (1, 102), (1, 103), (1, 104), (1, 105), (1, 106), (1, 107), (1, 108),
    (2, 101), (2, 108), (2, 109),
    (3, 109);

SET IDENTITY_INSERT dbo.usu_Usuario ON;
INSERT INTO dbo.usu_Usuario (usu_id, usu_login, usu_password, usu_activo, usu_Nombres, usu_Documento,
    usu_Unidad, usu_Email, usu_Movil, usu_Cargo, usu_MunId, uor_Id) VALUES
    (1, 'demo', 'Gp5SQb7xLE8YGKZEagJRVLAR8JPhRYTnGaLSRNYYN3g=', 1, 'Usuario Demo', '1000000001',
        1, 'demo@zalvazo.local', '3000000001', 'Analista', '00000', 1),
    (2, 'inactivo', '8Lmb1U/GS13X9Uw6hGuzmGjbCS+E/+v3tw+xi9W4XJI=', 0, 'Usuario Inactivo', '1000000002',
        1, 'inactivo@zalvazo.local', '3000000002', 'Analista', '00000', 1),
    (3, 'revisor', 'NIXSQMoqpTXKbH7QH/136fg54H4egNN/b4fsQSaafRc=', 1, 'Usuario Revisor', '1000000003',
        1, 'revisor@zalvazo.local', '3000000003', 'Revisor', '00000', 1);
SET IDENTITY_INSERT dbo.usu_Usuario OFF;

INSERT INTO dbo.ugr_UsuarioGrupo (usu_id, gru_id) VALUES (1, 1), (1, 3), (2, 1), (3, 2);

INSERT INTO dbo.ipa_IPAutorizada (ipa_IP, ipa_Activa)
VALUES ('10.1.2.3', 1), ('10.20.0.1-10.20.0.50', 1), ('10.9.9.9', 0);

INSERT INTO dbo.par_Parametro (par_GrupoParametro, par_Parametro, par_Valor)
VALUES ('Consulta', 'TiempoCacheAfiliacionBDUA', '24'), ('Consulta', 'TiempoCacheRUI', '24');

-- DANE codes of the places where the people of the registry stand-in live (stubs/RegistrosWeb/datos.json).
INSERT INTO dbo.dan_Dane (dan_DepartamentoCodigo, dan_DepartamentoNombre, dan_MunicipioCodigo, dan_MunicipioNombre)
VALUES ('05', N'ANTIOQUIA', '05001', N'MEDELLÍN'), ('76', N'VALLE DEL CAUCA', '76001', N'CALI'),
    ('08', N'ATLÁNTICO', '08001', N'BARRANQUILLA');
