namespace ZaldaRen.DocumentEngine;
