// Stand-in for Revit's API (transaction groups and failure handling). A group opens an undo level
// that its transactions commit into: Assimilate keeps them as one step, RollBack (or disposing a
// started group) undoes them all. The stand-in raises no failures of its own, so a transaction's
// failures preprocessor is kept with its options and has nothing to process at commit.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum FailureSeverity { None = 0, Warning = 1, Error = 2, DocumentCorruption = 3 }
    public enum FailureProcessingResult { Continue = 0, ProceedWithRollBack = 1, ProceedWithCommit = 2, WaitForUserInput = 3 }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public partial class FailureMessageAccessor
    {
        internal FailureMessageAccessor(FailureSeverity s, string texto, ICollection<ElementId> ids) { severidade = s; this.texto = texto; this.ids = ids; }
        private readonly FailureSeverity severidade;
        private readonly string texto;
        private readonly ICollection<ElementId> ids;
        public FailureSeverity GetSeverity() => severidade;
        public string GetDescriptionText() => texto;
        public ICollection<ElementId> GetFailingElementIds() => new List<ElementId>(ids);
    }

    public partial class FailuresAccessor
    {
        private readonly List<FailureMessageAccessor> mensagens;
        internal FailuresAccessor(List<FailureMessageAccessor> m) { mensagens = m; }
        public IList<FailureMessageAccessor> GetFailureMessages() => new List<FailureMessageAccessor>(mensagens);
        public void DeleteWarning(FailureMessageAccessor failure)
        {
            if (failure.GetSeverity() != FailureSeverity.Warning) throw new Autodesk.Revit.Exceptions.ArgumentException("Só avisos podem ser apagados.");
            mensagens.Remove(failure);
        }
    }

    public partial class FailureHandlingOptions
    {
        internal IFailuresPreprocessor Preprocessador { get; private set; }
        internal FailureHandlingOptions() { }
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor failuresPreprocessor) { Preprocessador = failuresPreprocessor; return this; }
        public IFailuresPreprocessor GetFailuresPreprocessor() => Preprocessador;
    }

    public partial class Transaction
    {
        private FailureHandlingOptions opcoesFalha = new FailureHandlingOptions();
        public FailureHandlingOptions GetFailureHandlingOptions() => opcoesFalha;
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => opcoesFalha = options ?? new FailureHandlingOptions();
    }

    public partial class TransactionGroup : IDisposable
    {
        private readonly Document doc;
        private string nome;
        private TransactionStatus status = TransactionStatus.Uninitialized;

        public TransactionGroup(Document document) : this(document, null) { }
        public TransactionGroup(Document document, string name) { doc = document; nome = name; }

        public TransactionStatus Start() => Start(nome);
        public TransactionStatus Start(string name)
        {
            nome = name ?? nome;
            if (status != TransactionStatus.Uninitialized) throw new Autodesk.Revit.Exceptions.InvalidOperationException("O grupo já foi iniciado.");
            if (doc.transacaoAberta != null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Há uma transação aberta neste documento.");
            doc.AbrirNivel();
            return status = TransactionStatus.Started;
        }

        public TransactionStatus Assimilate() => Fechar(true);
        public TransactionStatus Commit() => Fechar(true);
        public TransactionStatus RollBack() => Fechar(false);

        private TransactionStatus Fechar(bool confirmar)
        {
            if (status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("O grupo não foi iniciado.");
            if (doc.transacaoAberta != null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Há uma transação aberta dentro do grupo.");
            doc.FecharNivel(confirmar);
            return status = confirmar ? TransactionStatus.Committed : TransactionStatus.RolledBack;
        }

        public TransactionStatus GetStatus() => status;
        public bool HasStarted() => status != TransactionStatus.Uninitialized;
        public bool HasEnded() => status == TransactionStatus.Committed || status == TransactionStatus.RolledBack;

        public void Dispose()
        {
            if (status == TransactionStatus.Started && doc.transacaoAberta == null) RollBack();
        }
    }
}
