// Página del mapa de MapasLotes. Form1 define window.APP_CONFIG ({googleMapsKey}) y
// window.APP_DATA (el JSON del map builder de la entidad) antes de que corra este script.
// El contorno de la entidad es el editable; las demás figuras se dibujan de solo lectura.
// Los botones de Form1 llaman a clearMap(), deleteLast() y saveMap(), que existen apenas corre
// este script, aunque el mapa todavía no haya cargado.
(function ()
{
    'use strict';

    var datos = window.APP_DATA || {};
    var config = window.APP_CONFIG || {};
    var soloLectura = String(datos.modo || '').toUpperCase() === 'DEL';

    var Colores = { propio: '#e53935', fraccion: '#1e88e5', manzana: '#43a047', lote: '#fb8c00' };

    function aPuntos(lista)
    {
        return (lista || []).map(function (p)
        {
            return { lat: Number(p.lat), lng: Number(p.lng) };
        });
    }

    function figura(nombre, puntos, clase)
    {
        return { nombre: nombre || '', puntos: aPuntos(puntos), color: Colores[clase] };
    }

    function figuras(lista, clase)
    {
        return (lista || []).map(function (f)
        {
            return figura(f.nombre, f.coordenadas, clase);
        });
    }

    // Las tres formas de APP_DATA: fracción (tipo), manzana y lote (type).
    var contorno = [];
    var vecinas = [];
    if (datos.tipo === 'fraccion')
    {
        contorno = aPuntos(datos.geo);
        vecinas = figuras(datos.others, 'fraccion');
    }
    else if (datos.type === 'manzana')
    {
        contorno = aPuntos(datos.manzana);
        vecinas = [figura(datos.fraccionNombre, datos.fraccion, 'fraccion')]
            .concat(figuras(datos.fracciones, 'fraccion'), figuras(datos.otrasManzanas, 'manzana'));
    }
    else if (datos.type === 'lote')
    {
        contorno = aPuntos(datos.geoJson);
        vecinas = [figura(datos.fraccionNombre, datos.fraccion, 'fraccion'), figura(datos.manzanaNombre, datos.manzana, 'manzana')]
            .concat(figuras(datos.otrasManzanas, 'manzana'), figuras(datos.otrosLotes, 'lote'));
    }

    var mapa = null;
    var poligono = null;
    var marcas = [];

    function redibujar()
    {
        if (!mapa)
        {
            return;
        }
        poligono.setPath(contorno);
        marcas.forEach(function (m) { m.setMap(null); });
        marcas = contorno.map(function (p)
        {
            return new google.maps.Marker({
                map: mapa, position: p, clickable: false,
                icon: { path: google.maps.SymbolPath.CIRCLE, scale: 4, fillColor: Colores.propio, fillOpacity: 1, strokeWeight: 1 }
            });
        });
    }

    window.clearMap = function ()
    {
        if (soloLectura)
        {
            return;
        }
        contorno.length = 0;
        redibujar();
    };

    window.deleteLast = function ()
    {
        if (soloLectura)
        {
            return;
        }
        contorno.pop();
        redibujar();
    };

    // Devuelve a Form1 el contorno como arreglo de {lat, lng}.
    window.saveMap = function ()
    {
        window.chrome.webview.postMessage(contorno.map(function (p)
        {
            return { lat: p.lat, lng: p.lng };
        }));
    };

    // Callback de la API de Google Maps: dibuja las figuras y ajusta el mapa a ellas.
    window.iniciarMapa = function ()
    {
        mapa = new google.maps.Map(document.getElementById('mapa'), { mapTypeId: 'hybrid', center: { lat: 0, lng: 0 }, zoom: 2 });
        var limites = new google.maps.LatLngBounds();

        vecinas.forEach(function (v)
        {
            if (v.puntos.length === 0)
            {
                return;
            }
            new google.maps.Polygon({
                map: mapa, paths: v.puntos, clickable: false,
                strokeColor: v.color, strokeWeight: 2, fillColor: v.color, fillOpacity: 0.1
            });
            var centro = new google.maps.LatLngBounds();
            v.puntos.forEach(function (p) { centro.extend(p); limites.extend(p); });
            new google.maps.Marker({
                map: mapa, position: centro.getCenter(), clickable: false,
                label: { text: v.nombre, color: '#ffffff', fontWeight: 'bold' },
                icon: { path: google.maps.SymbolPath.CIRCLE, scale: 0 }
            });
        });

        poligono = new google.maps.Polygon({
            map: mapa, paths: contorno, clickable: false,
            strokeColor: Colores.propio, strokeWeight: 3, fillColor: Colores.propio, fillOpacity: 0.25
        });
        contorno.forEach(function (p) { limites.extend(p); });
        if (!limites.isEmpty())
        {
            mapa.fitBounds(limites);
        }

        if (!soloLectura)
        {
            mapa.addListener('click', function (e)
            {
                contorno.push({ lat: e.latLng.lat(), lng: e.latLng.lng() });
                redibujar();
            });
        }
        redibujar();
    };

    var api = document.createElement('script');
    api.src = 'https://maps.googleapis.com/maps/api/js?key=' + encodeURIComponent(config.googleMapsKey || '') + '&callback=iniciarMapa';
    api.async = true;
    document.head.appendChild(api);
})();
