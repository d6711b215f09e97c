using System;
using System.Threading.Tasks;
using EdStorage;

namespace EdDelo {
    public sealed partial class GrafProvider : BaseProvider, IDeloProvider {
        public async Task<RcFileInfo[]> GetFileListAsync ( int rcIsn, bool fillSigContent ) {
            // Each call builds and initialises its own storage instance.
            var storageProvider = new EdFileStorage ( );
            var deloParameters = storageProvider.GetDeloParameters;
            await storageProvider.InitAsync ( );

            var extraInfo = await storageProvider.GetRecordExtraInfoAsync ( rcIsn, deloParameters );

            //  если документ подписан 
            if ( fillSigContent ) {
                // Signatures are loaded one file at a time, each awaited before the next; Files is
                // returned unchanged when fillSigContent is false.
                foreach ( var info in extraInfo.Files )
                    info.SignatureContent = await storageProvider.LoadFileSignatureAsync ( info.FileIsn );
            }

            return extraInfo.Files;
        }

        /// <summary>
        ///     Возвращает Имя целевого файла (путь + имя) для sonBase
        /// </summary>
        public async Task<string> UnloadFileAsync ( int rcIsn, int fileIsn, string targetFolder, bool addGuidFolder = true ) {
            var storageProvider = new EdFileStorage ( );
            var deloParameters = storageProvider.GetDeloParameters;
            await storageProvider.InitAsync ( );
            var fileInfo = await storageProvider.GetWorkingDocumentInfoAsync ( rcIsn, fileIsn, deloParameters );

            var fileName = await storageProvider.UnloadFileAsync ( fileInfo, targetFolder, deloParameters, addGuidFolder );
            if ( fileInfo.DocumentIsArchived ) {
                //  долговременный файл пока нигде не правится - нет смысла перезаписывать его каждый раз. А если его нет - выгружаем.
                var alternativeFileIsn = -fileIsn;
                if ( !storageProvider.IsFileValid ( targetFolder, fileIsn ) )
                    await UnloadFileAsync ( rcIsn, alternativeFileIsn, targetFolder, addGuidFolder: false );
            }
            // Only the working file's name is returned, even when the archive copy is also
            // unloaded.
            return fileName;
        }

    }
}
