-- Tablas que usa MapasLotes, solo con las columnas que lee y escribe.
-- Los contornos se guardan como texto "lat,lng;lat,lng;...".
CREATE TABLE FRACCION
(
    FracEmp     VARCHAR(20)   NOT NULL,
    FracId      VARCHAR(20)   NOT NULL,
    FracGeoData VARCHAR(8000) NULL,
    CONSTRAINT PK_FRACCION PRIMARY KEY (FracEmp, FracId)
);

CREATE TABLE LOTE
(
    LoteEmp        VARCHAR(20)   NOT NULL,
    LoteFrac       VARCHAR(20)   NOT NULL,
    LoteManzana    VARCHAR(20)   NOT NULL,
    LoteId         VARCHAR(20)   NOT NULL,
    LoteGeoData    VARCHAR(8000) NULL,
    ManzanaGeoData VARCHAR(8000) NULL,
    CONSTRAINT PK_LOTE PRIMARY KEY (LoteEmp, LoteFrac, LoteManzana, LoteId)
);
