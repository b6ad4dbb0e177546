using Autodesk.Revit.DB;

namespace DalreTor.Services
{
    public class Molde
    {
        public bool Medido;                                   // primeiro Run traz o desenho: medir a distância
        /// <summary>
        /// Stays null until a measurement is made; Medido tells whether it holds a real value.
        /// </summary>
        public XYZ Passo;                                     // passo medido entre duas cópias consecutivas = MEDIÇÃO DO EXEMPLO, descrita
        public int Escala = 50;                               // 1:50 — diferente disso: copiar testemunha com o primeiro Run; espaçamento "estimado" no resumo
        public XYZ Primeiro = XYZ.Zero;                       // ponto do 1º desenho do exemplo
        public string Descricao = "";

        public XYZ DrOffset = XYZ.Zero;                       // noutra direção, medida num desenho da planta:
        /// <summary>
        /// Default offset and text for an IDR with no example in the file; the text marks the
        /// position as estimated.
        /// </summary>
        public string DrDescricao = "IDR do grupo: SEM exemplo no arquivo — no ponto do 1º circuito do grupo (estimado)"; //            resumo: nunca deixar a suposição como se fosse medição (+X=direita, +Y=cima)
    }

}
