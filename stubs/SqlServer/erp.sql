-- ERP tables named by the code of this project, with just the columns it reads or joins on, and a few rows.
-- Written for SQL Server; the SqlServer stand-in runs it into a new database file.
CREATE TABLE [dbo].[adr__Ewid](
    [adr_Id] [int] NOT NULL,
    [adr_IdObiektu] [int] NULL,
    [adr_TypAdresu] [int] NULL,
    [adr_Nazwa] [varchar](255) NULL,
    [adr_Adres] [varchar](255) NULL,
    [adr_Miejscowosc] [varchar](100) NULL,
    [adr_NIP] [varchar](20) NULL,
    CONSTRAINT [PK_adr__Ewid] PRIMARY KEY CLUSTERED ([adr_Id] ASC)
) ON [PRIMARY]
GO
CREATE TABLE [dbo].[kh__Kontrahent](
    [kh_Id] [int] NOT NULL,
    [kh_Symbol] [varchar](20) NOT NULL,
    CONSTRAINT [PK_kh__Kontrahent] PRIMARY KEY CLUSTERED ([kh_Id] ASC)
) ON [PRIMARY]
GO
CREATE TABLE [dbo].[tw__Towar](
    [tw_Id] [int] NOT NULL,
    [tw_Symbol] [varchar](20) NOT NULL,
    [tw_Nazwa] [varchar](50) NULL,
    [tw_Opis] [varchar](255) NULL,
    CONSTRAINT [PK_tw__Towar] PRIMARY KEY CLUSTERED ([tw_Id] ASC)
) ON [PRIMARY]
GO
CREATE TABLE [dbo].[dok__Dokument](
    [dok_Id] [int] NOT NULL,
    [dok_Typ] [int] NOT NULL,
    [dok_NrPelny] [varchar](30) NULL,
    [dok_PlatnikId] [int] NULL,
    [dok_OdbiorcaId] [int] NULL,
    [dok_WartBrutto] [money] NULL,
    CONSTRAINT [PK_dok__Dokument] PRIMARY KEY CLUSTERED ([dok_Id] ASC)
) ON [PRIMARY]
GO
CREATE TABLE [dbo].[dok_Pozycja](
    [ob_Id] [int] NOT NULL,
    [ob_DokHanId] [int] NULL,
    [ob_DokMagId] [int] NULL,
    [ob_TowId] [int] NULL,
    [ob_Ilosc] [money] NULL,
    [ob_CenaNetto] [money] NULL,
    CONSTRAINT [PK_dok_Pozycja] PRIMARY KEY CLUSTERED ([ob_Id] ASC)
) ON [PRIMARY]
GO
CREATE TABLE [dbo].[nz__Finanse](
    [nzf_Id] [int] NOT NULL,
    [nzf_Typ] [int] NOT NULL,
    [nzf_NumerPelny] [varchar](30) NULL,
    [nzf_Wartosc] [money] NULL,
    CONSTRAINT [PK_nz__Finanse] PRIMARY KEY CLUSTERED ([nzf_Id] ASC)
) ON [PRIMARY]
GO
CREATE TABLE [dbo].[rb__RachBankowy](
    [rb_Id] [int] NOT NULL,
    [rb_IdObiektu] [int] NULL,
    [rb_TypObiektu] [int] NULL,
    [rb_Numer] [varchar](50) NULL,
    CONSTRAINT [PK_rb__RachBankowy] PRIMARY KEY CLUSTERED ([rb_Id] ASC)
) ON [PRIMARY]
GO
CREATE TABLE [dbo].[pd_Uzytkownik](
    [uz_Id] [int] NOT NULL,
    [uz_Imie] [varchar](30) NULL,
    [uz_Nazwisko] [varchar](50) NULL,
    CONSTRAINT [PK_pd_Uzytkownik] PRIMARY KEY CLUSTERED ([uz_Id] ASC)
) ON [PRIMARY]
GO
CREATE TABLE [dbo].[pd_sesja](
    [ss_spid] [int] NOT NULL,
    [ss_uid] [int] NULL,
    [ss_hid] [varchar](128) NULL
) ON [PRIMARY]
GO
INSERT INTO adr__Ewid (adr_Id, adr_IdObiektu, adr_TypAdresu, adr_Nazwa, adr_Adres, adr_Miejscowosc, adr_NIP) VALUES (1, NULL, 0, 'Firma Przykładowa Sp. z o.o.', 'ul. Długa 1', 'Kraków', '123-456-78-90');
INSERT INTO adr__Ewid (adr_Id, adr_IdObiektu, adr_TypAdresu, adr_Nazwa, adr_Adres, adr_Miejscowosc, adr_NIP) VALUES (2, 1, 1, 'Hurtownia Alfa', 'ul. Polna 5', 'Warszawa', '521-000-11-22');
INSERT INTO adr__Ewid (adr_Id, adr_IdObiektu, adr_TypAdresu, adr_Nazwa, adr_Adres, adr_Miejscowosc, adr_NIP) VALUES (3, 2, 1, 'Sklep Beta', 'ul. Leśna 7', 'Gdańsk', '583-000-33-44');
INSERT INTO kh__Kontrahent (kh_Id, kh_Symbol) VALUES (1, 'ALFA');
INSERT INTO kh__Kontrahent (kh_Id, kh_Symbol) VALUES (2, 'BETA');
INSERT INTO tw__Towar (tw_Id, tw_Symbol, tw_Nazwa, tw_Opis) VALUES (1, 'KAWA-01', 'Kawa ziarnista 1 kg', 'Arabika');
INSERT INTO tw__Towar (tw_Id, tw_Symbol, tw_Nazwa, tw_Opis) VALUES (2, 'HERB-02', 'Herbata czarna 100 g', NULL);
INSERT INTO tw__Towar (tw_Id, tw_Symbol, tw_Nazwa, tw_Opis) VALUES (3, 'CUK-03', 'Cukier 1 kg', NULL);
INSERT INTO dok__Dokument (dok_Id, dok_Typ, dok_NrPelny, dok_PlatnikId, dok_OdbiorcaId, dok_WartBrutto) VALUES (1, 2, 'FS 1/2026', 1, 1, 123.00);
INSERT INTO dok__Dokument (dok_Id, dok_Typ, dok_NrPelny, dok_PlatnikId, dok_OdbiorcaId, dok_WartBrutto) VALUES (2, 2, 'FS 2/2026', 2, 2, 45.50);
INSERT INTO dok__Dokument (dok_Id, dok_Typ, dok_NrPelny, dok_PlatnikId, dok_OdbiorcaId, dok_WartBrutto) VALUES (3, 11, 'WZ 1/2026', 1, 1, 0);
INSERT INTO dok_Pozycja (ob_Id, ob_DokHanId, ob_DokMagId, ob_TowId, ob_Ilosc, ob_CenaNetto) VALUES (1, 1, NULL, 1, 2, 50.00);
INSERT INTO dok_Pozycja (ob_Id, ob_DokHanId, ob_DokMagId, ob_TowId, ob_Ilosc, ob_CenaNetto) VALUES (2, 2, NULL, 2, 5, 7.40);
INSERT INTO nz__Finanse (nzf_Id, nzf_Typ, nzf_NumerPelny, nzf_Wartosc) VALUES (1, 39, 'KP 1/2026', 123.00);
INSERT INTO rb__RachBankowy (rb_Id, rb_IdObiektu, rb_TypObiektu, rb_Numer) VALUES (1, 1, 1, '12 1020 0000 0000 0000 0000 0001');
INSERT INTO pd_Uzytkownik (uz_Id, uz_Imie, uz_Nazwisko) VALUES (1, 'Anna', 'Nowak');
INSERT INTO pd_sesja (ss_spid, ss_uid, ss_hid) VALUES (52, 1, 'KASA-1');
GO
