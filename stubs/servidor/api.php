# Stand-in del estado en vivo del sitio (no es el sitio): lineas ESTADO y NOTICIA como las da el sitio real.
ESTADO|1|27|1342
NOTICIA|1|Evento de fin de semana: doble experiencia desde el viernes a las 20 hs.
NOTICIA|0|Mantenimiento el martes de 6 a 7 hs | el launcher avisa cuando vuelve.
NOTICIA|0|Nuevos mapas agregados en la actualizacion 6.3.2.
